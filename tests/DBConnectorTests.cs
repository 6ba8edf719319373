/*
 * Checks DBConnector against a live MySQL table. Each test starts from TestDatabase.Connector,
 * which empties shop_item and reseeds apple 100, pear 150 and plum 50 with ids 1 to 3, so every
 * expected value below is worked from those rows. The tests run one at a time because they share
 * that table. Column lists name ShopItem fields, not table columns, and a field left out of a read
 * keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace PelveBex.EvveRel.Orm.Dapper.Tests
{
    public class DBConnectorTests
    {
        #region Raw SQL
        [Fact]
        public void RawSqlRunsWithAndWithoutNolock()
        {
            DBConnector db = TestDatabase.Connector();

            db.Execute("UPDATE shop_item SET price = price * 2;", true);
            // The doubled prices are 200, 300 and 100, which sum to 600.
            Assert.Equal(600L, db.ExecuteScalar<long>("SELECT SUM(price) FROM shop_item;", true));
            // Sorted by the doubled price: pear 300, apple 200, plum 100.
            Assert.Equal(new[] { "pear", "apple", "plum" }, Names(db.Query<ShopItem>("SELECT * FROM shop_item ORDER BY price DESC;", true)));
            // The average is 200, so only plum goes. The inner SELECT is wrapped as a derived
            // table because MySQL won't let a DELETE read its own table in a plain subquery.
            db.DirectlyQuery("DELETE FROM shop_item WHERE price < (SELECT AVG(price) FROM (SELECT price FROM shop_item) AS prices);");
            Assert.Equal(new[] { "apple", "pear" }, Names(db.Query<ShopItem>("SELECT * FROM shop_item")));
            // OpenConnection hands back a connection that is already open, and the using block
            // disposes it.
            using (IDbConnection connection = db.OpenConnection())
            {
                Assert.Equal(ConnectionState.Open, connection.State);
            }
        }
        #endregion

        #region Select
        [Fact]
        public void SelectReadsAllChosenOrFilteredRows()
        {
            DBConnector db = TestDatabase.Connector();

            Assert.Equal(new[] { "apple", "pear", "plum" }, Names(db.Select<ShopItem>(true)));
            // Only itemName is read, so every price keeps its default of 0.
            Assert.Equal(new[] { 0, 0, 0 }, db.Select<ShopItem>(new[] { "itemName" }).Select(item => item.price));
            Assert.Equal(new[] { 100, 150, 50 }, db.Select<ShopItem>(new List<string> { "price" }, true).Select(item => item.price));
            Assert.Equal(new[] { "pear" }, Names(db.Select<ShopItem>(new { itemId = 2 }, true)));
            // With both a filter and a column list, the pear row comes back with only itemId
            // filled, so its price is 0.
            Assert.Equal(0, db.Select<ShopItem>(new { itemName = "pear" }, new[] { "itemId" }).Single().price);
            // A where string is raw SQL with snake_case column names; 100 and 150 qualify.
            Assert.Equal(new[] { "apple", "pear" }, Names(db.Select<ShopItem>("WHERE price >= 100", true)));
            Assert.Equal(new[] { "plum" }, Names(db.Select<ShopItem>("WHERE price < 100", new List<string> { "itemName" })));
        }
        #endregion

        #region SelectCount, SelectExist
        [Fact]
        public void SelectCountAndSelectExistAnswerTrueOrFalse()
        {
            DBConnector db = TestDatabase.Connector();

            // Counts come back unsigned; apple and pear make 2.
            Assert.Equal(2u, db.SelectCount<ShopItem>("WHERE price >= 100", true));
            Assert.True(db.SelectExist<ShopItem>("WHERE item_id = 1"));
            Assert.False(db.SelectExist<ShopItem>("WHERE item_id = 9"));
            Assert.True(db.SelectExist<ShopItem>(new { itemName = "pear" }));
            Assert.False(db.SelectExist<ShopItem>(new { itemName = "fig" }));
        }

        [Fact]
        public void SelectExistRunsWithNolock()
        {
            DBConnector db = TestDatabase.Connector();

            Assert.True(db.SelectExist<ShopItem>("WHERE item_id = 1", true));
            Assert.False(db.SelectExist<ShopItem>(new { itemId = 9 }, true));
        }

        [Fact]
        public void SelectExistIsTrueWhenSeveralRowsMatch()
        {
            DBConnector db = TestDatabase.Connector();

            Assert.True(db.SelectExist<ShopItem>("WHERE price >= 100"));
            // All three seed rows share SeedTime, so several rows match and the answer is still
            // true.
            Assert.True(db.SelectExist<ShopItem>(new { createdAt = TestDatabase.SeedTime }));
        }
        #endregion

        #region SingleSelect
        [Fact]
        public void SingleSelectReadsOneRowOrNull()
        {
            DBConnector db = TestDatabase.Connector();

            Assert.Equal(150, db.SingleSelect<ShopItem>(new { itemId = 2 }, true).price);
            // A column list limits a single select the same way: pear is found, but its price
            // stays 0.
            Assert.Equal(0, db.SingleSelect<ShopItem>(new { itemId = 2 }, new List<string> { "itemName" }).price);
            Assert.Equal("plum", db.SingleSelect<ShopItem>("WHERE price < 100").itemName);
            // No matching row gives null rather than an exception.
            Assert.Null(db.SingleSelect<ShopItem>(new { itemId = 9 }));
            Assert.Null(db.SingleSelect<ShopItem>("WHERE item_id = 9", true));
        }

        [Fact]
        public void SingleSelectByWhereStringReadsChosenColumns()
        {
            DBConnector db = TestDatabase.Connector();

            ShopItem plum = db.SingleSelect<ShopItem>("WHERE price < 100", new[] { "itemName" }, true);
            Assert.Equal(("plum", 0), (plum.itemName, plum.price));
        }

        [Fact]
        public void SingleSelectReadsAnEntityBackByItsKey()
        {
            DBConnector db = TestDatabase.Connector();

            // An entity argument is looked up by its key only, so the fig name is ignored and pear
            // comes back.
            ShopItem pear = db.SingleSelect(new ShopItem { itemId = 2, itemName = "fig" });
            Assert.Equal(("pear", 150), (pear.itemName, pear.price));
            Assert.Null(db.SingleSelect(new ShopItem { itemId = 9 }, true));
        }
        #endregion

        #region Insert
        [Fact]
        public void InsertLeavesOutAutoIncrementAndReturnsTheNewId()
        {
            DBConnector db = TestDatabase.Connector();

            // The itemId of 99 is ignored. TRUNCATE reset the counter, so after ids 1 to 3 the new
            // row gets 4.
            Assert.Equal(4ul, db.Insert(new ShopItem { itemId = 99, itemName = "fig", price = 70 }));
            // Only itemName is written, so kiwi's price and created_at are NULL, but its id is
            // still generated as 5.
            Assert.Equal(5ul, db.Insert(new ShopItem { itemId = 98, itemName = "kiwi", price = 80 }, new List<string> { "itemName" }));
            Assert.Equal(new[] { "fig", "kiwi" }, Names(db.Select<ShopItem>("WHERE item_id > 3")));
            Assert.Equal(1u, db.SelectCount<ShopItem>("WHERE price IS NULL"));
            // fig's createdAt was null and kiwi's wasn't written, which gives 2.
            Assert.Equal(2u, db.SelectCount<ShopItem>("WHERE created_at IS NULL"));
        }

        [Fact]
        public void InsertTakesAListWithEveryOrChosenColumns()
        {
            DBConnector db = TestDatabase.Connector();
            IList<ShopItem> rows = new List<ShopItem>
            {
                new ShopItem { itemName = "fig", price = 70, createdAt = TestDatabase.SeedTime },
                new ShopItem { itemName = "kiwi", price = 80, createdAt = TestDatabase.SeedTime },
            };

            db.Insert(rows);
            // This batch writes only name and price, so its two rows get a NULL created_at.
            db.Insert(rows, new[] { "itemName", "price" });
            // An empty where string counts every row: 3 seeded plus 2 plus 2 makes 7.
            Assert.Equal(7u, db.SelectCount<ShopItem>(""));
            Assert.Equal(2u, db.SelectCount<ShopItem>("WHERE created_at IS NULL AND price >= 70 AND price <= 80"));
        }

        [Fact]
        public void QuotedStringsAndDateTimesRoundTrip()
        {
            DBConnector db = TestDatabase.Connector();
            // The apostrophe, the double quotes and the backslash must come through the insert and
            // the equality lookup unchanged.
            string name = "it's a \"quoted\" \\ name";
            // It holds whole seconds only, so a DATETIME column without fractional precision
            // stores it exactly.
            DateTime? createdAt = new DateTime(2026, 12, 13, 22, 1, 2);

            ulong id = db.Insert(new ShopItem { itemName = name, price = 1, createdAt = createdAt });
            ShopItem row = db.SingleSelect<ShopItem>(new { itemName = name });
            // itemId is a uint while Insert returns a ulong, hence the cast.
            Assert.Equal((id, name, createdAt), ((ulong)row.itemId, row.itemName, row.createdAt));
        }
        #endregion

        #region Update
        [Fact]
        public void UpdateOneEntityByKeyWhereObjectOrWhereString()
        {
            DBConnector db = TestDatabase.Connector();
            ShopItem pear = db.SingleSelect<ShopItem>(new { itemId = 2 });

            pear.itemName = "big pear";
            pear.price = 160;
            // Update by entity writes every field to the row with the same key.
            db.Update(pear);
            Assert.Equal("big pear", db.SingleSelect<ShopItem>(new { itemId = 2 }).itemName);
            pear.itemName = "pear";
            pear.price = 999;
            // Only itemName is written; the price of 999 stays in memory and the row keeps 160.
            db.Update(pear, new[] { "itemName" });
            // Returns the affected row count. Only the price of 40 is written to id 3, so its name
            // stays plum.
            Assert.Equal(1, db.Update(new ShopItem { itemName = "fig", price = 40 }, new { itemId = 3 }, new[] { "price" }));
            db.Update(new ShopItem { itemName = "green apple", price = 110, createdAt = TestDatabase.SeedTime }, new { itemId = 1 });
            // plum is at 40, under 100, so its price becomes 5.
            db.Update(new ShopItem { price = 5 }, "WHERE price < 100", new List<string> { "price" });
            Assert.Equal(new[] { ("green apple", 110), ("pear", 160), ("plum", 5) }, db.Select<ShopItem>().Select(item => (item.itemName, item.price)));
        }

        [Fact]
        public void UpdateAListByKeyWithEveryOrChosenColumns()
        {
            DBConnector db = TestDatabase.Connector();
            // The names now end in ! and the prices are doubled, in memory only.
            IList<ShopItem> rows = SelectAndChange(db);

            // Only price is written, to each row by its own key.
            db.Update(rows, new[] { "price" });
            Assert.Equal(new[] { ("apple", 200), ("pear", 300), ("plum", 100) }, db.Select<ShopItem>().Select(item => (item.itemName, item.price)));
            db.Update(rows);
            Assert.Equal(new[] { "apple!", "pear!", "plum!" }, Names(db.Select<ShopItem>()));
        }

        [Fact]
        public void UpdateAListByNamedWhereColumnsReadsEachEntitysValue()
        {
            DBConnector db = TestDatabase.Connector();
            IList<ShopItem> rows = SelectAndChange(db);

            // The value 0 is not used. The object only names itemId as the where column, and each
            // entity's own itemId is matched, as the updated prices show.
            db.Update(rows, new { itemId = 0 }, new[] { "price" });
            Assert.Equal(new[] { ("apple", 200), ("pear", 300), ("plum", 100) }, db.Select<ShopItem>().Select(item => (item.itemName, item.price)));
            db.Update(rows, new { itemId = 0 });
            Assert.Equal(new[] { "apple!", "pear!", "plum!" }, Names(db.Select<ShopItem>()));
        }
        #endregion

        #region Delete
        [Fact]
        public void DeleteByKeyWhereObjectOrWhereString()
        {
            DBConnector db = TestDatabase.Connector();

            // Deletes by key, so id 1 (apple) goes even though the entity's name says pear.
            db.Delete(new ShopItem { itemId = 1, itemName = "pear" });
            Assert.Equal(new[] { "pear", "plum" }, Names(db.Select<ShopItem>()));
            // The blank entity's zero key plays no part here; pear is removed by name.
            db.Delete(new ShopItem(), new { itemName = "pear" });
            Assert.Equal(new[] { "plum" }, Names(db.Select<ShopItem>()));
            db.Delete(new ShopItem(), "WHERE price < 100");
            Assert.Equal(0u, db.SelectCount<ShopItem>(""));
        }
        #endregion

        /// <summary>
        /// Changes the selected rows without saving them, so the Update tests can check which
        /// columns get written.
        /// </summary>
        private static IList<ShopItem> SelectAndChange(DBConnector db)
        {
            IList<ShopItem> rows = db.Select<ShopItem>();
            foreach (ShopItem row in rows)
            {
                row.itemName += "!";
                row.price *= 2;
            }

            return rows;
        }

        private static string[] Names(IList<ShopItem> rows)
        {
            return rows.Select(item => item.itemName).ToArray();
        }
    }
}
