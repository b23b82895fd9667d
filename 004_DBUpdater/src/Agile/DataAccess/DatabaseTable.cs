using System.Data;
using System.Data.Common;
using Agile.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Agile.DataAccess
{
    /// <summary>
    /// One row of a table, loaded and saved through the table's stored procedures, named
    /// CleanTableName(TableName) followed by Select, Insert, Update or Delete, which take the key
    /// columns as @Column parameters. Where no transaction is given, a running test's is used.
    /// </summary>
    public abstract class DatabaseTable
    {
        private Database _database;
        private string _databaseName;
        private PrimaryKeyVarchar _primaryKey;

        protected abstract string TableName { get; }

        /// <summary>
        /// Names the configured database used when none is given to the constructor.
        /// </summary>
        protected abstract void SetDatabaseName();

        public abstract ActionResult Validate();

        protected abstract void AddParametersForInsert(DbCommand command);

        protected abstract void AddParametersForUpdate(DbCommand command);

        /// <summary>
        /// Sets PrimaryKey from the current key values.
        /// </summary>
        protected abstract void InitialisePrimaryKey();

        protected abstract void FillFromRow(DataRow row);

        protected abstract void FillInsertOutputParameters(DbCommand command);

        protected string DatabaseName
        {
            get { return _databaseName; }
            set { _databaseName = value; }
        }

        protected Database Database
        {
            get
            {
                if (_database == null)
                {
                    SetDatabaseName();
                    _database = AgileDatabase.GetInstance().GetDatabase(DatabaseName);
                }
                return _database;
            }
        }

        protected PrimaryKeyVarchar PrimaryKey
        {
            get { return _primaryKey; }
            set { _primaryKey = value; }
        }

        protected void OverrideTheConnectedToDatabase(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Fills this row from the first row that Select gives; throws when there is none.
        /// </summary>
        public void Load(DbTransaction transaction)
        {
            DataSet dataSet = InternalExecuteDataSet(Database, GetKeyedCommand("Select"), transaction);
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                throw new AgileCommonException(string.Format("No {0} row was found for {1}.", TableName, DescribeKey()));
            FillFromRow(dataSet.Tables[0].Rows[0]);
        }

        public void Save()
        {
            Save(null);
        }

        /// <summary>
        /// Validates, then inserts when every key value is 0 and updates otherwise.
        /// </summary>
        public void Save(DbTransaction transaction)
        {
            ActionResult result = Validate();
            if (!result.Succeeded)
                throw new AgileCommonException(result.Message);

            InitialisePrimaryKey();
            string tableName = CleanTableName(TableName);
            if (PrimaryKey.IsNew)
            {
                DbCommand command = Database.GetStoredProcCommand(tableName + "Insert");
                AddParametersForInsert(command);
                InternalExecuteNonQuery(Database, command, transaction);
                FillInsertOutputParameters(command);
            }
            else
            {
                DbCommand command = Database.GetStoredProcCommand(tableName + "Update");
                AddParametersForUpdate(command);
                InternalExecuteNonQuery(Database, command, transaction);
            }
        }

        public void Delete()
        {
            InternalExecuteNonQuery(Database, GetKeyedCommand("Delete"), null);
        }

        /// <summary>
        /// Table names may hold spaces, which stored procedure names do not.
        /// </summary>
        protected static string CleanTableName(string tableName)
        {
            return tableName.Replace(" ", string.Empty);
        }

        protected static int GetRecordCount(string databaseName, string tableName, DbTransaction transaction)
        {
            Database database = AgileDatabase.GetInstance().GetDatabase(databaseName);
            DbCommand command = database.GetSqlStringCommand("SELECT COUNT(*) FROM " + tableName);
            return CommonFunctions.SafeInt(InternalExecuteScalar(database, command, transaction));
        }

        protected static object InternalExecuteScalar(Database database, DbCommand command, DbTransaction transaction)
        {
            transaction = transaction ?? ActiveTransaction.GetTestTransaction(database);
            return transaction == null
                ? database.ExecuteScalar(command)
                : database.ExecuteScalar(command, transaction);
        }

        protected static DataSet InternalExecuteDataSet(Database database, DbCommand command, DbTransaction transaction)
        {
            transaction = transaction ?? ActiveTransaction.GetTestTransaction(database);
            return transaction == null
                ? database.ExecuteDataSet(command)
                : database.ExecuteDataSet(command, transaction);
        }

        private static void InternalExecuteNonQuery(Database database, DbCommand command, DbTransaction transaction)
        {
            transaction = transaction ?? ActiveTransaction.GetTestTransaction(database);
            if (transaction == null)
                database.ExecuteNonQuery(command);
            else
                database.ExecuteNonQuery(command, transaction);
        }

        /// <summary>
        /// The table's procedure of that suffix with the key columns as its parameters.
        /// </summary>
        private DbCommand GetKeyedCommand(string procedureSuffix)
        {
            InitialisePrimaryKey();
            DbCommand command = Database.GetStoredProcCommand(CleanTableName(TableName) + procedureSuffix);
            foreach (Column column in PrimaryKey.Columns)
                Database.AddInParameter(command, "@" + column.Name, DbType.Object, column.Value);
            return command;
        }

        private string DescribeKey()
        {
            string key = string.Empty;
            foreach (Column column in PrimaryKey.Columns)
                key += (key.Length == 0 ? string.Empty : ", ") + column.Name + " = " + column.Value;
            return key;
        }
    }
}
