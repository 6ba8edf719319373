/*
 * Caches one DBConnector per connection string in the application configuration, in a dictionary
 * shared by every instance. The first read of Instance builds the singleton and runs Initialize,
 * which loads every configured entry except LocalMySqlServer and LocalSqlServer. GetDBConnector
 * returns a cached connector. For a name not yet loaded, such as those two, it reads the
 * configuration entry and caches a new connector. Both paths take the same lock, and failures are
 * logged through NLog before the exception is rethrown.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using NLog;

namespace PelveBex.EvveRel.Orm.Dapper
{
    public sealed class DBConnectorManager
    {
        #region Singleton Object
        private static DBConnectorManager instance = null;
        private static readonly object lockObject = new object();

        public static DBConnectorManager Instance
        {
            get
            {
                // Construction and Initialize both run inside the lock, so a concurrent first
                // reader waits until the dictionary has been filled.
                lock(lockObject)
                {
                    if (instance == null)
                    {
                        instance = new DBConnectorManager();
                        instance.Initialize();
                    }
                    return instance;
                }
            }               
        }
        #endregion

        /// <summary>
        /// Initialize skips these names, so they are loaded only when GetDBConnector asks for them.
        /// </summary>
        public const string LocalMySqlServer = "LocalMySqlServer";
        public const string LocalSqlServer   = "LocalSqlServer";
        private readonly int firstConnectionStringIndex = 0;

        /// <summary>
        /// The constructor does not call Initialize, and every instance reads the same static
        /// dictionary.
        /// </summary>
        public DBConnectorManager()
        {
        }

        public DBConnector GetDBConnector(string connectorName)
        {
            try
            {
                // Check, add and read run under the Instance lock, so concurrent first requests
                // for an unloaded name make one connector.
                lock (lockObject)
                {
                    if (!dbConnecters.ContainsKey(connectorName))
                    {
                        // ConnectionStrings is looked up by name and gives null for an unknown
                        // name, which leads to the exception below.
                        ConnectionStringSettings connectionSetting = ConfigurationManager.ConnectionStrings[connectorName];
                        if (connectionSetting == null)
                            throw new Exception(string.Format("Not Found ConnectionString[ConnectorName : {0}]", connectorName));

                        DBConnector connector = new DBConnector(connectionSetting.ConnectionString);
                        // Keyed by the configured Name; the dictionary ignores case as the
                        // ConnectionStrings lookup does.
                        dbConnecters.Add(connectionSetting.Name, connector);
                    }
                    return dbConnecters[connectorName];
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("[Invalid database connection name] : {0}", connectorName);
                logger.Error(msg + ex.Message);
                logger.Error(ex.StackTrace);
                throw ex;
            }
            
        }

        private void Initialize()
        {
            try
            {
                // Clearing first means a repeat call rebuilds the cache from configuration rather
                // than adding the same keys again.
                dbConnecters.Clear();

                ConnectionStringSettingsCollection connectors = ConfigurationManager.ConnectionStrings;
                // With three entries and LocalSqlServer at position 1, only the entries at
                // positions 0 and 2 are added.
                for (int index = firstConnectionStringIndex; index < connectors.Count; ++index)
                {
                    ConnectionStringSettings connectorSetting = connectors[index];
                    if (connectorSetting.Name.Equals(LocalMySqlServer) || connectorSetting.Name.Equals(LocalSqlServer))
                        continue;

                    DBConnector connector = new DBConnector(connectorSetting.ConnectionString);
                    dbConnecters.Add(connectorSetting.Name, connector);
                }
            }
            catch (Exception ex)
            {
                logger.Info("[DBConnector Manager not initialized] : " + ex.Message);
                throw ex;
            }
        }

        // Static member
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("DBConnector");

        // Field
        private static Dictionary<string, DBConnector> dbConnecters = new Dictionary<string, DBConnector>(StringComparer.OrdinalIgnoreCase);
    }
}
