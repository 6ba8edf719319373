using System;
using System.Collections.Generic;
using System.Configuration;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveBex.EvveRel.Orm.Dapper.Tests
{
    public class ShopItem
    {
        public uint itemId;
        public string itemName;
        public int price;
        public DateTime? createdAt;
    }

    /// <summary>
    /// Makes the tests' table before the first DBConnectorManager.Instance (a DBConnector reads the
    /// schema once, when it is made), and hands out its connector with three fresh rows.
    /// </summary>
    public static class TestDatabase
    {
        #region Fields
        public const string ConnectorName = "TestDB";
        public static readonly DateTime SeedTime = new DateTime(2026, 1, 2, 3, 4, 5);
        #endregion

        static TestDatabase()
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[ConnectorName].ConnectionString))
            {
                connection.Open();
                new MySqlCommand("DROP TABLE IF EXISTS shop_item;" +
                    " CREATE TABLE shop_item (item_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY," +
                    " item_name VARCHAR(50), price INT, created_at DATETIME, KEY (item_name));", connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// apple 100, pear 150 and plum 50, with the ids 1, 2 and 3.
        /// </summary>
        public static DBConnector Connector()
        {
            DBConnector db = DBConnectorManager.Instance.GetDBConnector(ConnectorName);
            db.DirectlyQuery("TRUNCATE TABLE shop_item;");
            db.Insert<ShopItem>(new List<ShopItem>
            {
                new ShopItem { itemName = "apple", price = 100, createdAt = SeedTime },
                new ShopItem { itemName = "pear", price = 150, createdAt = SeedTime },
                new ShopItem { itemName = "plum", price = 50, createdAt = SeedTime },
            });
            return db;
        }
    }
}
