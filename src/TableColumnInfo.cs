/*
 * Holds the metadata of one table column, with every field kept as a string, including the
 * nullable flag.
 */
namespace PelveBex.EvveRel.Orm.Dapper
{
    public sealed class TableColumnInfo
    {
        public string columnName;
        public string columnType;
        public string columnKey;
        public string columnDefault;
        public string columnComment;
        public string dataType;
        public string isNullable;
        public string extra;
    }
}
