/*
 * Builds MySQL statements for classes whose public fields mirror table columns, runs them through
 * Dapper, and maps result rows back to those classes. The constructor reads the columns of each
 * table listed in INFORMATION_SCHEMA.TABLES for the connection's default schema and caches them in
 * a dictionary. The private builders use that snapshot to decide which columns to select, which to
 * skip on insert as auto_increment, which to set in an UPDATE and which to match as primary key.
 * Each data method opens its own connection, gets SQL text from a builder, executes it and
 * disposes the connection. Object values are rendered into the SQL text as literals by
 * GetValueFromClassInfo rather than bound as Dapper parameters. Reads can optionally be wrapped in
 * SET SESSION statements that switch to READ UNCOMMITTED.
 */
using Dapper;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PelveBex.EvveRel.Orm.Dapper
{
    /// <summary>
    /// Holds only a connection string and a schema snapshot and keeps no connection open between
    /// calls, so each public call works on a fresh MySqlConnection that it opens and disposes
    /// itself.
    /// </summary>
    public sealed class DBConnector
    {
        /// <summary>
        /// Passed unchanged to every MySqlConnection created in OpenConnection. The default
        /// database it names is read back as connection.Database and written as the schema
        /// qualifier before every generated table name.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Maps each table name, exactly as INFORMATION_SCHEMA returned it, to its columns in the
        /// order the COLUMNS query yielded them (that query has no ORDER BY). It is filled once by
        /// SetupDatas, so tables created after construction are unknown to every builder that
        /// indexes it.
        /// </summary>
        private Dictionary<string, List<TableColumnInfo>> databaseColumnInfos = new Dictionary<string, List<TableColumnInfo>>();

        /// <summary>
        /// A single static logger shared by all instances. Each builder sends its finished
        /// statement to it at Debug level, with the literal values embedded.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("DBConnector");

        public DBConnector(string connectionString)
        {
            // This is a process-wide Dapper switch. It is set before SetupDatas so that
            // INFORMATION_SCHEMA columns such as COLUMN_NAME, COLUMN_KEY and EXTRA map onto the
            // underscore-free TableColumnInfo members (columnName, columnKey, extra). It also lets
            // later result rows map underscore column names onto T's members, and it affects every
            // other Dapper call in the process.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            this.connectionString = connectionString;

            // The schema read runs synchronously inside the constructor. Constructing an instance
            // therefore needs a reachable database and throws if the connection or either
            // INFORMATION_SCHEMA query fails.
            SetupDatas();
        }

        #region Private Methods
        /// <summary>
        /// Rebuilds the table-to-columns snapshot on one connection: one query lists the table
        /// names, then one COLUMNS query per table follows. For N tables that is N + 1 round trips.
        /// </summary>
        private void SetupDatas()
        {
            // Clearing first lets a repeated call rebuild the map instead of failing in
            // Dictionary.Add on a table name that is already present.
            databaseColumnInfos.Clear();
            using (IDbConnection connection = OpenConnection())
            {
                // These two metadata queries are the only ones here that bind values as Dapper
                // parameters (@tableSchema, @tableName) from anonymous objects. Every generated
                // statement further down embeds its values directly in the text.
                string sqlQuery = "SELECT TABLE_NAME " +
                "  FROM INFORMATION_SCHEMA.TABLES " +
                " WHERE TABLE_SCHEMA = @tableSchema;";

                // connection.Database is the default database from the connection string, so only
                // that schema is read. Dapper buffers the rows by default, so the open connection
                // is free for the per-table queries in the loop.
                string[] tableNames = connection.Query<string>(sqlQuery, new { tableSchema = connection.Database }).ToArray();

                foreach (string tableName in tableNames)
                {
                    sqlQuery = "SELECT COLUMN_NAME " +
                    "     , COLUMN_TYPE " +
                    "     , COLUMN_KEY " +
                    "     , DATA_TYPE " +
                    "     , EXTRA " +
                    "  FROM INFORMATION_SCHEMA.COLUMNS " +
                    " WHERE TABLE_SCHEMA = @tableSchema " +
                    "   AND TABLE_NAME = @tableName;";

                    // Two of these values drive the builders: COLUMN_KEY equal to PRI marks a
                    // primary-key column, and EXTRA equal to auto_increment marks a column left
                    // out of INSERT.
                    List<TableColumnInfo> tableColumns = connection.Query<TableColumnInfo>(sqlQuery, new { tableSchema = connection.Database, tableName }).ToList();

                    databaseColumnInfos.Add(tableName, tableColumns);
                }
            }
        }

        /// <summary>
        /// Builds a SELECT of every cached column of T's table, optionally filtered by whereParam's
        /// properties. Example: whereParam new { Age = 3 } appends WHERE (c = 3), where c is
        /// CamelCaseToUnderScore of Age in backticks. With withNolock, the command becomes three
        /// statements: SET, SELECT, SET.
        /// </summary>
        private string MakeSelectQuery<T>(IDbConnection connection, bool withNolock, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            // The table is derived from T's class name alone, so the converted name must equal a
            // key stored by SetupDatas character for character. The dictionary comparer is
            // case-sensitive, and a missing key throws KeyNotFoundException on the next line.
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];
            // READ UNCOMMITTED lets the SELECT see rows written by transactions that have not yet
            // committed.
            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, tableColumns);
            // Both schema and table are wrapped in backticks. The schema is always the
            // connection's own database, written out explicitly.
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");

            if (whereParam != null)
            {
                // default(T) is enough here because useClassInfo stays false, so MakeWhereParam
                // reads the values from whereParam itself and never touches a T instance.
                MakeWhereParam(ref query, classInfoType, default(T), whereParam);
            }

            query.AppendLine(";");
            // The closing SET leaves the session at READ COMMITTED, whatever level it had before
            // the call.
            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Same shape as the whereParam overload, but only the requested members are selected. Each
        /// name goes through CamelCaseToUnderScore and the cache is never read, so an unknown name
        /// only fails when MySQL runs the statement.
        /// </summary>
        private string MakeSelectQuery<T>(IDbConnection connection, bool withNolock, string[] selectParams, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, selectParams);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");

            if (whereParam != null)
            {
                MakeWhereParam(ref query, classInfoType, default(T), whereParam);
            }

            query.AppendLine(";");
            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// whereString is appended right after the table name's closing backtick with no separator.
        /// It must therefore bring its own leading space and WHERE keyword, for example " WHERE id
        /// = 3". An empty string selects the whole table.
        /// </summary>
        private string MakeSelectQuery<T>(IDbConnection connection, bool withNolock, string whereString)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, tableColumns);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            query.Append(whereString);

            query.AppendLine(";");
            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Combines an explicit column list with a raw whereString. The whereString carries the
        /// same leading-space requirement as the overload above, and the column cache is not
        /// consulted.
        /// </summary>
        private string MakeSelectQuery<T>(IDbConnection connection, bool withNolock, string whereString, string[] selectParams)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, selectParams);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            query.Append(whereString);

            query.AppendLine(";");
            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// whereParam is required here, because MakeWhereParam calls GetType on it and a null
        /// argument throws. The rest matches the multi-row builder except for the LIMIT clause.
        /// </summary>
        private string MakeSingleSelectQuery<T>(IDbConnection connection, bool withNolock, object whereParam)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, tableColumns);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            MakeWhereParam(ref query, classInfoType, default(T), whereParam);
            // LIMIT 1 means at most one row reaches SingleOrDefault in the callers. When several
            // rows match, whichever row the server returns first is kept.
            query.AppendLine(" LIMIT 1;");

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Single-row variant with an explicit column list. Names are converted by
        /// CamelCaseToUnderScore and the cache is not read.
        /// </summary>
        private string MakeSingleSelectQuery<T>(IDbConnection connection, bool withNolock, object whereParam, string[] selectParams)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, selectParams);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            MakeWhereParam(ref query, classInfoType, default(T), whereParam);
            query.AppendLine(" LIMIT 1;");

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Single-row variant with a raw whereString. The string must start with a space, since it
        /// is glued directly to the table name.
        /// </summary>
        private string MakeSingleSelectQuery<T>(IDbConnection connection, bool withNolock, string whereString)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, tableColumns);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            query.Append(whereString);
            query.AppendLine(" LIMIT 1;");

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Single-row variant combining a raw whereString with an explicit column list. Neither
        /// part touches the column cache.
        /// </summary>
        private string MakeSingleSelectQuery<T>(IDbConnection connection, bool withNolock, string whereString, string[] selectParams)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, selectParams);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");
            query.Append(whereString);
            query.AppendLine(" LIMIT 1;");

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Looks up one row from the values held in classInfo. With whereParam, its property values
        /// form the filter; without it, every PRI column is matched against classInfo's field of
        /// the same converted name. Example: PRI columns id and seq with fields holding 7 and 2
        /// give WHERE (id = 7) AND (seq = 2) LIMIT 1.
        /// </summary>
        private string MakeSingleSelectQuery<T>(T classInfo, IDbConnection connection, bool withNolock, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

            MakeSelectParam(ref query, tableColumns);
            query.Append(" FROM `" + connection.Database + "`.`" + tableName + "`");

            if (whereParam != null)
            {
                // classInfo is passed through, but useClassInfo defaults to false, so the filter
                // values still come from whereParam.
                MakeWhereParam(ref query, classInfoType, classInfo, whereParam);
            }
            else
            {
                MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
            }

            query.AppendLine(" LIMIT 1;");

            if (withNolock)
                query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

            logger.Debug(query.ToString());

            return query.ToString();
        }

        /// <summary>
        /// Builds one INSERT over every column not marked auto_increment. The column list and the
        /// value tuple come from the same cached list with the same filter, which keeps them
        /// aligned position by position.
        /// </summary>
        private string MakeInsertQuery<T>(T classInfo, IDbConnection connection)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("INSERT INTO `" + connection.Database + "`.`" + tableName + "` ");
            MakeInsertParam(ref query, tableColumns);
            query.Append("VALUES ");
            // VALUES is followed by exactly one parenthesised tuple here; the list overloads
            // append further tuples separated by commas.
            MakeInsertValue(ref query, classInfoType, classInfo, tableColumns);
            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Inserts only the named columns and never reads the cache. Each name becomes a column
        /// through CamelCaseToUnderScore and a field name through UnderScoreToCamelCase.
        /// </summary>
        private string MakeInsertQuery<T>(T classInfo, IDbConnection connection, string[] insertParams)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

            query.Append("INSERT INTO `" + connection.Database + "`.`" + tableName + "` ");
            MakeInsertParam(ref query, insertParams);
            query.Append("VALUES ");
            MakeInsertValue(ref query, classInfoType, classInfo, insertParams);
            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Builds a single multi-row INSERT. For three items the text after VALUES reads (...),
        /// (...), (...); with one tuple per item. With an empty list nothing at all follows VALUES.
        /// </summary>
        private string MakeInsertQuery<T>(IList<T> classInfos, IDbConnection connection)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];
            query.Append("INSERT INTO `" + connection.Database + "`.`" + tableName + "` ");
            MakeInsertParam(ref query, tableColumns);
            query.Append("VALUES ");

            // i counts items so the last one can be recognised by comparing it with
            // classInfos.Count - 1. That last tuple gets the semicolon; every earlier tuple gets a
            // comma.
            int i = 0;
            foreach (var classInfo in classInfos)
            {
                // Every tuple is built from the same cached column list, so each has as many
                // values as the column list names.
                MakeInsertValue(ref query, classInfoType, classInfo, tableColumns);
                if (i < classInfos.Count - 1)
                {
                    query.Append(", ");
                }
                else
                {
                    query.Append(";");
                }

                ++i;
            }

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Multi-row INSERT limited to the named columns. Every tuple reads the same fields, so all
        /// tuples line up with the single column list.
        /// </summary>
        private string MakeInsertQuery<T>(IList<T> classInfos, IDbConnection connection, string[] insertParams)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            query.Append("INSERT INTO `" + connection.Database + "`.`" + tableName + "` ");
            MakeInsertParam(ref query, insertParams);
            query.Append("VALUES ");

            int i = 0;
            foreach (var classInfo in classInfos)
            {
                MakeInsertValue(ref query, classInfoType, classInfo, insertParams);
                if (i < classInfos.Count - 1)
                {
                    query.Append(", ");
                }
                else
                {
                    query.Append(";");
                }

                ++i;
            }

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Builds an UPDATE that sets every non-primary-key column from classInfo. The filter comes
        /// from whereParam's property values when one is given, otherwise from classInfo's
        /// primary-key fields. If whereParam is null and the table has no PRI column, no WHERE is
        /// written and the statement applies to every row.
        /// </summary>
        private string MakeUpdateQuery<T>(T classInfo, IDbConnection connection, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
            // MakeUpdateParam ends its output with a space, which separates the SET list from the
            // WHERE appended next.
            MakeUpdateParam(ref query, classInfoType, classInfo, tableColumns);

            if (whereParam != null)
            {
                MakeWhereParam(ref query, classInfoType, classInfo, whereParam);
            }
            else
            {
                MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
            }

            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Only updateParams are set, but the cache is still read because the fallback filter needs
        /// the table's PRI columns.
        /// </summary>
        private string MakeUpdateQuery<T>(T classInfo, IDbConnection connection, string[] updateParams, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
            MakeUpdateParam(ref query, classInfoType, classInfo, updateParams);

            if (whereParam != null)
            {
                MakeWhereParam(ref query, classInfoType, classInfo, whereParam);
            }
            else
            {
                MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
            }

            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// whereString follows the trailing space of the SET list, so here it needs only the WHERE
        /// keyword. No primary-key filter is added.
        /// </summary>
        private string MakeUpdateQuery<T>(T classInfo, IDbConnection connection, string[] updateParams, string whereString)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
            MakeUpdateParam(ref query, classInfoType, classInfo, updateParams);
            query.Append(whereString);
            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Sets every non-PRI column and filters only by the caller's whereString, which follows
        /// the SET list's trailing space.
        /// </summary>
        private string MakeUpdateQuery<T>(T classInfo, IDbConnection connection, string whereString)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
            MakeUpdateParam(ref query, classInfoType, classInfo, tableColumns);
            query.Append(whereString);
            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Emits one UPDATE per item, all joined into one command that a single Execute runs on one
        /// connection. A non-null whereParam supplies only the names of the filter members; the
        /// values come from each item. Example: whereParam new { Code = 0 } and items whose Code
        /// fields hold 4 and 9 give two statements, ending (c = 4); and (c = 9); respectively.
        /// </summary>
        private string MakeUpdateQuery<T>(IList<T> classInfos, IDbConnection connection, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            foreach (var classInfo in classInfos)
            {
                query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
                MakeUpdateParam(ref query, classInfoType, classInfo, tableColumns);

                if (whereParam != null)
                {
                    // Passing true makes MakeWhereParam ignore whereParam's own values. Each
                    // property name is looked up with GetField exactly as spelled, so it must
                    // equal a public field name of T.
                    MakeWhereParam(ref query, classInfoType, classInfo, whereParam, true);
                }
                else
                {
                    MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
                }

                // Each UPDATE is terminated with its own semicolon, so the next item's statement
                // can follow in the same command text.
                query.Append(";");
            }

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// List variant that sets only updateParams on every item. The per-item filter follows the
        /// same whereParam or primary-key rule as above.
        /// </summary>
        private string MakeUpdateQuery<T>(IList<T> classInfos, IDbConnection connection, string[] updateParams, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            foreach (var classInfo in classInfos)
            {
                query.Append("UPDATE `" + connection.Database + "`.`" + tableName + "`");
                MakeUpdateParam(ref query, classInfoType, classInfo, updateParams);

                if (whereParam != null)
                {
                    MakeWhereParam(ref query, classInfoType, classInfo, whereParam, true);
                }
                else
                {
                    MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
                }

                query.Append(";");
            }

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Deletes by whereParam's values or, when none is given, by classInfo's primary-key
        /// fields. The no-PRI rule applies here too: such a table gets a DELETE with no WHERE.
        /// </summary>
        private string MakeDeleteQuery<T>(T classInfo, IDbConnection connection, object whereParam = null)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("DELETE FROM `" + connection.Database + "`.`" + tableName + "`");

            if (whereParam != null)
            {
                MakeWhereParam(ref query, classInfoType, classInfo, whereParam);
            }
            else
            {
                MakeWhereParam(ref query, classInfoType, classInfo, tableColumns);
            }

            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// whereString is appended directly after the table name's closing backtick, so it needs a
        /// leading space. classInfo takes no part in the generated text.
        /// </summary>
        private string MakeDeleteQuery<T>(T classInfo, IDbConnection connection, string whereString)
        {
            StringBuilder query = new StringBuilder();
            Type classInfoType = typeof(T);
            string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);
            List<TableColumnInfo> tableColumns = databaseColumnInfos[tableName];

            query.Append("DELETE FROM `" + connection.Database + "`.`" + tableName + "`");
            query.Append(whereString);
            query.Append(";");

            logger.Debug(query.ToString());
            return query.ToString();
        }

        /// <summary>
        /// Writes SELECT a, b with each cached column name in backticks, in cache order. Only the
        /// first column carries the SELECT keyword and every later one is preceded by a comma.
        /// </summary>
        private void MakeSelectParam(ref StringBuilder sb, IList<TableColumnInfo> tableColumnInfos)
        {
            bool isFirstColumn = true;
            foreach (TableColumnInfo tableColumnInfo in tableColumnInfos)
            {
                if (isFirstColumn)
                {
                    sb.Append("SELECT `" + tableColumnInfo.columnName + "`");
                    isFirstColumn = false;
                }
                else
                {
                    sb.Append(", `" + tableColumnInfo.columnName + "`");
                }
            }
        }

        /// <summary>
        /// Same layout as the cached-column version, but each requested name is first converted
        /// with CamelCaseToUnderScore.
        /// </summary>
        private void MakeSelectParam(ref StringBuilder sb, string[] selectParams)
        {
            bool isFirstColumn = true;
            foreach (var param in selectParams)
            {
                if (isFirstColumn)
                {
                    sb.Append("SELECT `" + StringUtils.CamelCaseToUnderScore(param) + "`");
                    isFirstColumn = false;
                }
                else
                {
                    sb.Append(", `" + StringUtils.CamelCaseToUnderScore(param) + "`");
                }
            }
        }

        /// <summary>
        /// Writes a parenthesised column list of the non-auto_increment columns, leaving those
        /// values for the server to assign. Whether a comma follows is decided by comparing the
        /// current column with tableColumnInfos.Last().
        /// </summary>
        private void MakeInsertParam(ref StringBuilder sb, IList<TableColumnInfo> tableColumnInfos)
        {
            sb.Append("(");
            foreach (TableColumnInfo tableColumnInfo in tableColumnInfos)
            {
                // MakeInsertValue applies this exact same test, so the number of values always
                // equals the number of columns written here.
                if (!tableColumnInfo.extra.Equals("auto_increment"))
                {
                    if (tableColumnInfo == tableColumnInfos.Last())
                    {
                        sb.Append("`" + tableColumnInfo.columnName + "`");
                    }
                    else
                    {
                        sb.Append("`" + tableColumnInfo.columnName + "`, ");
                    }
                }
            }
            sb.Append(") ");
        }

        /// <summary>
        /// Each name is converted with CamelCaseToUnderScore. A name is treated as last by
        /// comparing its string value with insertParams.Last().
        /// </summary>
        private void MakeInsertParam(ref StringBuilder sb, string[] insertParams)
        {
            sb.Append("(");
            foreach (var param in insertParams)
            {
                if (param == insertParams.Last())
                {
                    sb.Append("`" + StringUtils.CamelCaseToUnderScore(param) + "`");
                }
                else
                {
                    sb.Append("`" + StringUtils.CamelCaseToUnderScore(param) + "`, ");
                }
            }
            sb.Append(") ");
        }
        /// <summary>
        /// Writes SET col = value pairs for the columns chosen by the check below, reading each
        /// value from classInfo's public field named by UnderScoreToCamelCase of the column name.
        /// The trailing space lets WHERE or a raw whereString follow directly.
        /// </summary>
        private void MakeUpdateParam<T>(ref StringBuilder sb, Type classInfoType, T classInfo, IList<TableColumnInfo> tableColumnInfos)
        {
            bool isFirstColumn = true;
            foreach (TableColumnInfo tableColumnInfo in tableColumnInfos)
            {
                // Primary Key가 아닌 Column에 대하여서만 Update
                if (!tableColumnInfo.columnKey.Equals("PRI"))
                {
                    // GetField returns null when T has no public field of that name, and
                    // GetValueFromClassInfo then throws on fieldInfo.FieldType. Every non-PRI
                    // column therefore needs a matching public field, and a property does not
                    // count.
                    FieldInfo fieldInfo = classInfoType.GetField(StringUtils.UnderScoreToCamelCase(tableColumnInfo.columnName, false));
                    // value is already SQL text or a raw value. It is a quoted string, NULL, a
                    // quoted date or time, or any other value, which Append turns into text
                    // through ToString.
                    object value = GetValueFromClassInfo(fieldInfo, classInfo);

                    if (isFirstColumn)
                    {
                        sb.Append(" SET `" + tableColumnInfo.columnName + "` = " + value);
                        isFirstColumn = false;
                    }
                    else
                    {
                        sb.Append(", `" + tableColumnInfo.columnName + "` = " + value);
                    }
                }
            }

            sb.Append(' ');
        }

        /// <summary>
        /// Sets only the named columns, with no PRI check, so naming a key column puts it into the
        /// SET list as well.
        /// </summary>
        private void MakeUpdateParam<T>(ref StringBuilder sb, Type classInfoType, T classInfo, string[] updateParams)
        {
            bool isFirstColumn = true;
            foreach (var param in updateParams)
            {
                // The column comes from CamelCaseToUnderScore(param) and the field from
                // UnderScoreToCamelCase(param, false). The field must resolve to a public field of
                // T.
                FieldInfo fieldInfo = classInfoType.GetField(StringUtils.UnderScoreToCamelCase(param, false));
                object value = GetValueFromClassInfo(fieldInfo, classInfo);

                if (isFirstColumn)
                {
                    sb.Append(" SET `" + StringUtils.CamelCaseToUnderScore(param) + "` = " + value);
                    isFirstColumn = false;
                }
                else
                {
                    sb.Append(", `" + StringUtils.CamelCaseToUnderScore(param) + "` = " + value);
                }
            }

            sb.Append(' ');
        }

        /// <summary>
        /// Writes the value tuple from classInfo's fields, in the same order and with the same
        /// auto_increment filter as MakeInsertParam. Example: columns id (auto_increment), name and
        /// age, with fields holding abc and 5, give ('abc', 5).
        /// </summary>
        private void MakeInsertValue<T>(ref StringBuilder sb, Type classInfoType, T classInfo, IList<TableColumnInfo> tableColumnInfos)
        {
            sb.Append("(");
            foreach (TableColumnInfo tableColumnInfo in tableColumnInfos)
            {
                if (!tableColumnInfo.extra.Equals("auto_increment"))
                {
                    FieldInfo fieldInfo = classInfoType.GetField(StringUtils.UnderScoreToCamelCase(tableColumnInfo.columnName, false));
                    object value = GetValueFromClassInfo(fieldInfo, classInfo);

                    if (tableColumnInfo == tableColumnInfos.Last())
                    {
                        sb.Append(value);
                    }
                    else
                    {
                        sb.Append(value + ", ");
                    }

                }
            }
            sb.Append(")");
        }

        /// <summary>
        /// Reads one field per requested name, in the order given. A name without a matching public
        /// field makes GetField return null, and the value lookup then throws.
        /// </summary>
        private void MakeInsertValue<T>(ref StringBuilder sb, Type classInfoType, T classInfo, string[] insertParams)
        {
            sb.Append("(");
            foreach (var param in insertParams)
            {
                FieldInfo fieldInfo = classInfoType.GetField(StringUtils.UnderScoreToCamelCase(param, false));
                object value = GetValueFromClassInfo(fieldInfo, classInfo);

                if (param == insertParams.Last())
                {
                    sb.Append(value);
                }
                else
                {
                    sb.Append(value + ", ");
                }
            }
            sb.Append(")");
        }

        /// <summary>
        /// Turns each public property of whereParam, in the order GetProperties returns them, into
        /// WHERE (col = v) for the first and AND (col = v) for the rest. Example: new { Id = 3,
        /// Kind = "abc" } gives WHERE (x = 3) AND (y = 'abc'), where x and y come from
        /// CamelCaseToUnderScore. A whereParam with no properties adds nothing, which leaves the
        /// statement unfiltered.
        /// </summary>
        private void MakeWhereParam<T>(ref StringBuilder sb, Type classInfoType, T classInfo, object whereParam, bool useClassInfo = false)
        {
            bool isFirst = true;
            Type paramType = whereParam.GetType();

            PropertyInfo[] propertyInfos = paramType.GetProperties();

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                string columnName = StringUtils.CamelCaseToUnderScore(propertyInfo.Name);

                // With useClassInfo, the value comes from the T field whose name equals the
                // property name exactly; otherwise it comes from the property on whereParam.
                object value = useClassInfo ? GetValueFromClassInfo(classInfoType.GetField(propertyInfo.Name), classInfo) : GetValueFromClassInfo(propertyInfo, whereParam);

                if (isFirst)
                {
                    sb.Append(string.Format(" WHERE (`{0}` = {1})", columnName, value));
                    isFirst = false;
                }
                else
                {
                    sb.Append(string.Format(" AND (`{0}` = {1})", columnName, value));
                }
            }
        }

        /// <summary>
        /// Builds the filter from every PRI column, reading each value from the classInfo field
        /// named by UnderScoreToCamelCase. A composite key becomes terms joined with AND, and a
        /// table without a PRI column gets no WHERE at all.
        /// </summary>
        private void MakeWhereParam<T>(ref StringBuilder sb, Type classInfoType, T classInfo, IList<TableColumnInfo> tableColumnInfos)
        {
            bool isFirst = true;

            foreach (TableColumnInfo tableColumnInfo in tableColumnInfos)
            {
                if (tableColumnInfo.columnKey.Equals("PRI"))
                {
                    FieldInfo fieldInfo = classInfoType.GetField(StringUtils.UnderScoreToCamelCase(tableColumnInfo.columnName, false));
                    object value = GetValueFromClassInfo(fieldInfo, classInfo);

                    if (isFirst)
                    {
                        sb.Append(string.Format(" WHERE (`{0}` = {1})", tableColumnInfo.columnName, value));
                        isFirst = false;
                    }
                    else
                    {
                        sb.Append(string.Format(" AND (`{0}` = {1})", tableColumnInfo.columnName, value));
                    }
                }
            }
        }

        /// <summary>
        /// Renders a field's value as a MySQL literal. The type test uses the underlying type of a
        /// Nullable, so int? takes the same branch as int. Types are matched by their Name alone.
        /// </summary>
        private object GetValueFromClassInfo(FieldInfo fieldInfo, object classInfo)
        {
            object value;
            Type fieldType = Nullable.GetUnderlyingType(fieldInfo.FieldType) ?? fieldInfo.FieldType;

            if (fieldType.Name.Equals("String"))
            {
                // The string branch is checked before the null test. Convert.ToString turns a null
                // string into an empty one, so a null string field is written as '' rather than
                // NULL. MySqlHelper.EscapeString escapes the text before it is wrapped in single
                // quotes.
                value = "'" + MySqlHelper.EscapeString(Convert.ToString(fieldInfo.GetValue(classInfo))) + "'";
            }
            else if (fieldInfo.GetValue(classInfo) == null)
            {
                // Any other null, including an empty Nullable, is written as the unquoted keyword
                // NULL.
                value = "NULL";
            }
            else if (fieldType.Name.Equals("DateTime"))
            {
                // Dates are written in 24-hour yyyy-MM-dd HH:mm:ss form, which drops fractional
                // seconds and DateTimeKind.
                value = "'" + ((DateTime)fieldInfo.GetValue(classInfo)).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
            else if (fieldType.Name.Equals("TimeSpan"))
            {
                // TimeSpan's default ToString gives [-][d.]hh:mm:ss[.fffffff]; for example, 1 hour
                // 30 minutes becomes '01:30:00'.
                value = "'" + (TimeSpan)fieldInfo.GetValue(classInfo) + "'";
            }
            else
            {
                // Every other type is returned unchanged and becomes SQL text only when the caller
                // appends it, through ToString.
                value = fieldInfo.GetValue(classInfo);
            }

            return value;
        }

        /// <summary>
        /// Property counterpart of the field version, used to read the values from whereParam
        /// objects. Strings, DateTime and TimeSpan get the same quoting and formatting.
        /// </summary>
        private object GetValueFromClassInfo(PropertyInfo propertyInfo, object classInfo)
        {
            object value;
            Type fieldType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;

            if (fieldType.Name.Equals("String"))
            {
                // A null string property is written as '' here as well, because Convert.ToString
                // returns an empty string for null.
                value = "'" + MySqlHelper.EscapeString(Convert.ToString(propertyInfo.GetValue(classInfo))) + "'";
            }
            else if (fieldType.Name.Equals("DateTime"))
            {
                value = "'" + ((DateTime)propertyInfo.GetValue(classInfo)).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
            else if (fieldType.Name.Equals("TimeSpan"))
            {
                value = "'" + (TimeSpan)propertyInfo.GetValue(classInfo) + "'";
            }
            else
            {
                value = propertyInfo.GetValue(classInfo);
            }

            return value;
        }

        #endregion Private Methods

        #region Public Methods
        /// <summary>
        /// 연결을 Open하고, Return해줌. Using으로 묶어서 써야하는 메서드임
        /// </summary>
        public IDbConnection OpenConnection()
        {
            // The connection is returned already open and belongs to the caller. Every method in
            // this class wraps it in using, so it is disposed when the call ends.
            try
            {
                IDbConnection connection = new MySqlConnection(connectionString);
                connection.Open();

                return connection;
            }
            catch (Exception e)
            {
                // Only the exception's stack trace is logged, before the exception is passed on to
                // the caller.
                logger.Error("[Database connection failed] : " + e.StackTrace);
                throw e;
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL unchanged on a fresh connection, optionally wrapped in the
        /// isolation statements. The affected-row count returned by Dapper is discarded.
        /// </summary>
        public void Execute(string sqlQuery, bool withNolock = false)
        {
            using (IDbConnection connection = OpenConnection())
            {
                StringBuilder query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                query.AppendLine(sqlQuery);

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                connection.Execute(query.ToString());
            }
        }

        /// <summary>
        /// Returns the first column of the first row, converted by Dapper to T.
        /// </summary>
        public T ExecuteScalar<T>(string sqlQuery, bool withNolock = false)
        {
            using (IDbConnection connection = OpenConnection())
            {
                StringBuilder query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                query.AppendLine(sqlQuery);

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                return connection.ExecuteScalar<T>(query.ToString());
            }
        }

        /// <summary>
        /// Maps each result row to T with Dapper, using the underscore-matching setting from the
        /// constructor. ToList materialises the rows before the connection is disposed.
        /// </summary>
        public IList<T> Query<T>(string sqlQuery, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                StringBuilder query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                query.AppendLine(sqlQuery);

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                return connection.Query<T>(query.ToString()).ToList();
            }
        }

        /// <summary>
        /// Returns every row of T's table, with every cached column selected.
        /// </summary>
        public IList<T> Select<T>(bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                // ToList must run inside the using block; the enumeration has to finish before the
                // connection is disposed.
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock)).ToList();
            }
        }

        public IList<T> Select<T>(string[] selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, selectParams)).ToList();
            }
        }

        /// <summary>
        /// Converts the list to an array and delegates to the same builder as the string[]
        /// overload.
        /// </summary>
        public IList<T> Select<T>(IList<string> selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, selectParams.ToArray())).ToList();
            }
        }

        /// <summary>
        /// whereParam is an object whose properties name the columns and hold the values to match,
        /// for example new { Id = 3 }. A string argument binds to the whereString overload instead,
        /// because string is the more specific parameter type.
        /// </summary>
        public IList<T> Select<T>(object whereParam, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, whereParam)).ToList();
            }
        }

        public IList<T> Select<T>(object whereParam, string[] selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, selectParams, whereParam)).ToList();
            }
        }

        public IList<T> Select<T>(object whereParam, IList<string> selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, selectParams.ToArray(), whereParam)).ToList();
            }
        }

        /// <summary>
        /// whereString is glued directly to the table name, so it needs its own leading space and
        /// WHERE keyword.
        /// </summary>
        public IList<T> Select<T>(string whereString, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, whereString)).ToList();
            }
        }

        public IList<T> Select<T>(string whereString, string[] selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, whereString, selectParams)).ToList();
            }
        }

        public IList<T> Select<T>(string whereString, IList<string> selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSelectQuery<T>(connection, withNolock, whereString, selectParams.ToArray())).ToList();
            }
        }

        /// <summary>
        /// Counts the rows of T's table that whereString selects, without reading the column cache.
        /// Dapper converts the COUNT scalar to uint.
        /// </summary>
        public uint SelectCount<T>(string whereString, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                Type classInfoType = typeof(T);
                string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

                var query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                // A space is placed between the table name and whereString here, so the string can
                // begin directly with WHERE.
                query.AppendLine("SELECT COUNT(1) FROM `" + connection.Database + "`.`" + tableName + "` " + whereString + ";");

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                return connection.ExecuteScalar<uint>(query.ToString());
            }
        }

        /// <summary>
        /// COALESCE turns the subquery's empty result into 0 and a match into 1, which
        /// ExecuteScalar&lt;bool&gt; reads as false or true. Inside the subquery, LIMIT 1 lets the
        /// server stop at the first match.
        /// </summary>
        public bool SelectExist<T>(string whereString, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                Type classInfoType = typeof(T);
                string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

                var query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                query.AppendLine(string.Format("SELECT COALESCE((SELECT 1 FROM `{0}`.`{1}` {2} LIMIT 1), 0);", connection.Database, tableName, whereString));

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                return connection.ExecuteScalar<bool>(query.ToString());
            }
        }

        /// <summary>
        /// Same existence check, with the filter built from the properties of whereParameters, as
        /// in Select.
        /// </summary>
        public bool SelectExist<T>(object whereParameters, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                Type classInfoType = typeof(T);
                string tableName = StringUtils.CamelCaseToUnderScore(classInfoType.Name);

                var query = new StringBuilder();
                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;");

                query.Append(string.Format("SELECT COALESCE((SELECT 1 FROM `{0}`.`{1}` ", connection.Database, tableName));

                MakeWhereParam(ref query, classInfoType, default(T), whereParameters);
                // LIMIT 1 and the closing parentheses are appended after MakeWhereParam, which
                // keeps the WHERE inside the subquery.
                query.AppendLine(" LIMIT 1), 0);");

                if (withNolock)
                    query.AppendLine("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED;");

                logger.Debug(query.ToString());
                return connection.ExecuteScalar<bool>(query.ToString());
            }
        }


        /// <summary>
        /// Returns the matched row, or null when nothing matches. The builder's LIMIT 1 keeps
        /// SingleOrDefault from seeing more than one row.
        /// </summary>
        public T SingleSelect<T>(object whereParam, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery<T>(connection, withNolock, whereParam)).SingleOrDefault();
            }
        }

        public T SingleSelect<T>(object whereParam, string[] selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery<T>(connection, withNolock, whereParam, selectParams)).SingleOrDefault();
            }
        }

        public T SingleSelect<T>(object whereParam, IList<string> selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery<T>(connection, withNolock, whereParam, selectParams.ToArray())).SingleOrDefault();
            }
        }

        public T SingleSelect<T>(string whereString, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery<T>(connection, withNolock, whereString)).SingleOrDefault();
            }
        }

        public T SingleSelect<T>(string whereString, string[] selectParams, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery<T>(connection, withNolock, whereString, selectParams)).SingleOrDefault();
            }
        }

        /// <summary>
        /// Fetches the stored row that matches classInfo's primary-key fields. T is inferred from
        /// the argument.
        /// </summary>
        public T SingleSelect<T>(T classInfo, bool withNolock = false) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Query<T>(MakeSingleSelectQuery(classInfo, connection, withNolock)).SingleOrDefault();
            }
        }

        /// <summary>
        /// Runs the INSERT and then reads LAST_INSERT_ID on the same connection. MySQL tracks that
        /// id per connection, which is why both statements share one connection.
        /// </summary>
        public UInt64 Insert<T>(T classInfo) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfo, connection));
                return connection.ExecuteScalar<UInt64>("SELECT LAST_INSERT_ID();");
            }
        }

        /// <summary>
        /// Same as above but inserts only the named columns. This overload puts no class constraint
        /// on T.
        /// </summary>
        public UInt64 Insert<T>(T classInfo, string[] insertParams)
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfo, connection, insertParams));
                return connection.ExecuteScalar<UInt64>("SELECT LAST_INSERT_ID();");
            }
        }

        public UInt64 Insert<T>(T classInfo, IList<string> insertParams)
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfo, connection, insertParams.ToArray()));
                return connection.ExecuteScalar<UInt64>("SELECT LAST_INSERT_ID();");
            }
        }

        /// <summary>
        /// Sends every item as one multi-row INSERT. No generated id is read back.
        /// </summary>
        public void Insert<T>(IList<T> classInfos) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfos, connection));
            }
        }

        public void Insert<T>(IList<T> classInfos, string[] insertParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfos, connection, insertParams));
            }
        }

        public void Insert<T>(IList<T> classInfos, IList<string> insertParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeInsertQuery(classInfos, connection, insertParams.ToArray()));
            }
        }

        /// <summary>
        /// Updates the row matched by classInfo's primary-key fields, setting every other column
        /// from classInfo.
        /// </summary>
        public void Update<T>(T classInfo) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection));
            }
        }

        /// <summary>
        /// A string[] argument binds to the updateParams builder with whereParam left null, so the
        /// filter falls back to the primary key.
        /// </summary>
        public void Update<T>(T classInfo, string[] updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams));
            }
        }

        public void Update<T>(T classInfo, IList<string> updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams.ToArray()));
            }
        }

        public void Update<T>(IList<T> classInfos) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                // Sends one UPDATE per item in a single batch through one Execute call, each
                // statement filtered by that item's primary key.
                connection.Execute(MakeUpdateQuery(classInfos, connection));
            }
        }

        public void Update<T>(IList<T> classInfos, string[] updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfos, connection, updateParams));
            }
        }

        public void Update<T>(IList<T> classInfos, IList<string> updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfos, connection, updateParams.ToArray()));
            }
        }

        /// <summary>
        /// whereParam's own values select the rows, and classInfo supplies every non-PRI SET value.
        /// </summary>
        public void Update<T>(T classInfo, object whereParam) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, whereParam));
            }
        }

        /// <summary>
        /// Returns the affected-row count that Dapper's Execute reports; it is the only Update
        /// overload that returns a value.
        /// </summary>
        public int Update<T>(T classInfo, object whereParam, string[] updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                return connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams, whereParam));
            }
        }

        public void Update<T>(T classInfo, object whereParam, IList<string> updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams.ToArray(), whereParam));
            }
        }

        /// <summary>
        /// whereString follows the SET list's trailing space, so it may begin with WHERE. All
        /// non-PRI columns are set.
        /// </summary>
        public void Update<T>(T classInfo, string whereString) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, whereString));
            }
        }

        public void Update<T>(T classInfo, string whereString, string[] updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                // Because whereString is typed string, the builder overload taking a string wins
                // over the one taking object, so it is appended as text rather than read for
                // properties.
                connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams, whereString));
            }
        }

        public void Update<T>(T classInfo, string whereString, IList<string> updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfo, connection, updateParams.ToArray(), whereString));
            }
        }

        /// <summary>
        /// For a list, whereParam only names the filter members; each item's own field values fill
        /// in the filter of its statement.
        /// </summary>
        public void Update<T>(IList<T> classInfos, object whereParam) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfos, connection, whereParam));
            }
        }

        public void Update<T>(IList<T> classInfos, object whereParam, string[] updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfos, connection, updateParams.ToArray(), whereParam));
            }
        }

        public void Update<T>(IList<T> classInfos, object whereParam, IList<string> updateParams) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeUpdateQuery(classInfos, connection, updateParams.ToArray(), whereParam));
            }
        }

        /// <summary>
        /// Deletes the row matched by classInfo's primary-key fields.
        /// </summary>
        public void Delete<T>(T classInfo) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeDeleteQuery(classInfo, connection));
            }
        }

        /// <summary>
        /// The filter values come from whereParam; classInfo only fixes the table, through T.
        /// </summary>
        public void Delete<T>(T classInfo, object whereParam) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeDeleteQuery(classInfo, connection, whereParam));
            }
        }

        /// <summary>
        /// Deletes the rows selected by the raw whereString, which must start with a space.
        /// classInfo only fixes the table, through T.
        /// </summary>
        public void Delete<T>(T classInfo, string whereString) where T : class
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(MakeDeleteQuery(classInfo, connection, whereString));
            }
        }
        #endregion Public Methods

        #region Testing
        /// <summary>
        /// Sends the text unchanged, without the isolation statements or the Debug log that Execute
        /// adds.
        /// </summary>
        public void DirectlyQuery(string query)
        {
            using (IDbConnection connection = OpenConnection())
            {
                connection.Execute(query);
            }
        }
        #endregion
    }
}
