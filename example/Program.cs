/*
 * Creates shop_item over a plain MySQL connection, then drives one DBConnector through insert,
 * select, single select, update, count and delete, printing rows after the select, update and
 * delete steps. ShopItem's camelCase fields stand for the table's snake_case columns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MySql.Data.MySqlClient;
using PelveBex.EvveRel.Orm.Dapper;

namespace Example
{
    public class ShopItem
    {
        public uint itemId;
        public string itemName;
        public int price;
        public DateTime createdAt;
    }

    public static class Program
    {
        private const string ConnectorName = "ShopDB";

        public static void Main()
        {
            // A DBConnector reads the schema once when it is made, so the table comes first.
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[ConnectorName].ConnectionString))
            {
                connection.Open();
                new MySqlCommand("DROP TABLE IF EXISTS shop_item;" +
                    " CREATE TABLE shop_item (item_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY," +
                    " item_name VARCHAR(50), price INT, created_at DATETIME);", connection).ExecuteNonQuery();
            }

            DBConnector db = DBConnectorManager.Instance.GetDBConnector(ConnectorName);

            // The key is left unset; the database generates it and Insert returns it.
            ulong appleId = db.Insert(new ShopItem { itemName = "apple", price = 100, createdAt = DateTime.Now });
            ulong pearId = db.Insert(new ShopItem { itemName = "pear", price = 150, createdAt = DateTime.Now });
            Console.WriteLine("Inserted: ids {0} and {1}", appleId, pearId);
            IList<ShopItem> items = db.Select<ShopItem>();
            Print("Selected", items);

            // The anonymous object filters on itemId by equality; SingleSelect gives null when
            // nothing matches.
            ShopItem pear = db.SingleSelect<ShopItem>(new { itemId = pearId });
            pear.price = 120;
            db.Update(pear);
            Print("Updated", db.Select<ShopItem>(new { itemId = pearId }));

            // Apple at 100 and pear now at 120 both count, so this prints 2.
            Console.WriteLine("Counted: {0} rows at 100 or more", db.SelectCount<ShopItem>("WHERE price >= 100"));

            // items was read before the update, and the delete goes by the key of its first row.
            db.Delete(items[0]);
            Print("After delete", db.Select<ShopItem>());
        }

        private static void Print(string title, IList<ShopItem> items)
        {
            foreach (ShopItem item in items)
            {
                Console.WriteLine("{0}: {1} {2} {3} {4:yyyy-MM-dd HH:mm:ss}", title, item.itemId, item.itemName, item.price, item.createdAt);
            }
        }
    }
}
