/*
 * Singleton that hands out Enterprise Library Database objects by configuration name. Each
 * GetDatabase call goes to DatabaseFactory again, so no Database is cached here.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Agile.DataAccess
{
    /// <summary>
    /// Gives the databases named in the application's configuration.
    /// </summary>
    public class AgileDatabase
    {
        private static readonly AgileDatabase __instance = new AgileDatabase();

        private AgileDatabase()
        {
        }

        public static AgileDatabase GetInstance()
        {
            return __instance;
        }

        public Database GetDatabase(string databaseName)
        {
            return DatabaseFactory.CreateDatabase(databaseName);
        }
    }
}
