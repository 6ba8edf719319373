/*
 * Checks that DBConnectorManager.Instance hands out connectors by name, throws for unknown names,
 * and builds local entries only when asked. Each test first calls TestDatabase.Connector(), which
 * brings the manager up after the shop_item table exists and reseeds it with three rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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

            // The manager returns the very object TestDatabase received, so connectors are cached
            // per name.
            Assert.Same(db, DBConnectorManager.Instance.GetDBConnector(TestDatabase.ConnectorName));
            Assert.Equal(3, db.Select<ShopItem>().Count);
        }

        [Fact]
        public void UnknownNameThrowsNotFound()
        {
            TestDatabase.Connector();

            // Assert.Throws matches the exact type, so a subclass of Exception would fail here.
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
            // Threads asking at once for the same unloaded name all get the one connector it makes.
            Task<DBConnector>[] requests = Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() => DBConnectorManager.Instance.GetDBConnector(DBConnectorManager.LocalMySqlServer), TaskCreationOptions.LongRunning)).ToArray();
            // LongRunning gives each request its own thread so the four calls overlap; all must
            // return requests[0]'s object.
            Assert.All(requests, request => Assert.Same(requests[0].Result, request.Result));
            // An empty condition counts every row, and 3 holds only if this connector reaches the
            // table TestDatabase seeded.
            Assert.Equal(3u, requests[0].Result.SelectCount<ShopItem>(""));
        }
    }
}
