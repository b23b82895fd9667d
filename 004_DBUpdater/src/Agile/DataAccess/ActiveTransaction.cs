using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Agile.DataAccess
{
    /// <summary>
    /// Transactions kept open by name across calls. While a test runs, each connection string has
    /// one test transaction that every caller is handed, and that is rolled back after the test.
    /// </summary>
    public static class ActiveTransaction
    {
        private static readonly Dictionary<string, DbTransaction> __activeTransactions = new Dictionary<string, DbTransaction>();
        private static Dictionary<string, DbTransaction> __testTransactions;

        /// <summary>
        /// The open transaction of that name, begun on a new connection when there is none.
        /// </summary>
        public static DbTransaction GetActiveTransaction(Database database, string transactionName)
        {
            DbTransaction transaction = GetTestTransaction(database);
            if (transaction != null)
                return transaction;

            if (!__activeTransactions.TryGetValue(transactionName, out transaction))
            {
                transaction = BeginTransaction(database);
                __activeTransactions.Add(transactionName, transaction);
            }
            return transaction;
        }

        public static void CommitActiveTransaction(string transactionName)
        {
            EndTransaction(transactionName, true);
        }

        public static void RollbackActiveTransaction(string transactionName)
        {
            EndTransaction(transactionName, false);
        }

        /// <summary>
        /// The running test's transaction for this database; null when no test runs.
        /// </summary>
        public static DbTransaction GetTestTransaction(Database database)
        {
            if (__testTransactions == null)
                return null;

            DbTransaction transaction;
            if (!__testTransactions.TryGetValue(database.ConnectionString, out transaction))
            {
                transaction = BeginTransaction(database);
                __testTransactions.Add(database.ConnectionString, transaction);
            }
            return transaction;
        }

        /// <summary>
        /// From now on callers are handed test transactions.
        /// </summary>
        public static void StartTestTransactions()
        {
            __testTransactions = new Dictionary<string, DbTransaction>();
        }

        /// <summary>
        /// Rolls back every test transaction, leaving the databases as the test found them.
        /// </summary>
        public static void RollbackTestTransactions()
        {
            if (__testTransactions == null)
                return;
            foreach (DbTransaction transaction in __testTransactions.Values)
                Close(transaction, false);
            __testTransactions = null;
        }

        private static DbTransaction BeginTransaction(Database database)
        {
            DbConnection connection = database.CreateConnection();
            connection.Open();
            return connection.BeginTransaction();
        }

        private static void EndTransaction(string transactionName, bool commit)
        {
            DbTransaction transaction;
            if (!__activeTransactions.TryGetValue(transactionName, out transaction))
                return;
            __activeTransactions.Remove(transactionName);
            Close(transaction, commit);
        }

        private static void Close(DbTransaction transaction, bool commit)
        {
            DbConnection connection = transaction.Connection;
            try
            {
                if (commit)
                    transaction.Commit();
                else
                    transaction.Rollback();
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
