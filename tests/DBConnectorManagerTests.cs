using System;
using MySql.Data.MySqlClient;
using Xunit;

namespace PelveBex.EvveRel.Orm.Dapper.Tests
{
    public class DBConnectorManagerTests
    {
        [Fact]
        public void GetDBConnectorHandsOutTheConnectorOfItsName()
        {
            DBConnector db = TestDatabase.Connector();

            Assert.Same(db, DBConnectorManager.Instance.GetDBConnector(TestDatabase.ConnectorName));
            Assert.Equal(3, db.Select<ShopItem>().Count);
        }

        [Fact]
        public void UnknownNameThrowsNotFound()
        {
            TestDatabase.Connector();

            Exception ex = Assert.Throws<Exception>(() => DBConnectorManager.Instance.GetDBConnector("NoSuchDB"));
            Assert.Equal("Not Found ConnectionString[ConnectorName : NoSuchDB]", ex.Message);
        }

        [Fact]
        public void LocalEntriesAreSkippedAtStartAndMadeOnDemand()
        {
            TestDatabase.Connector();

            // The machine-wide LocalSqlServer is no MySQL connection string: Instance came up
            // because it was skipped.
            Assert.ThrowsAny<MySqlException>(() => DBConnectorManager.Instance.GetDBConnector(DBConnectorManager.LocalSqlServer));
            DBConnector local = DBConnectorManager.Instance.GetDBConnector(DBConnectorManager.LocalMySqlServer);
            Assert.Equal(3u, local.SelectCount<ShopItem>(""));
        }
    }
}
