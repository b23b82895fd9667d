// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (Enterprise Library, which no package
// registry serves): only the members that this project calls, handing on to ADO.NET through the
// provider that the .config's connection string names.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// Enterprise Library's Database is abstract and used through a subclass for each provider;
    /// this stub is a concrete class that serves any ADO.NET provider.
    /// </summary>
    public class Database
    {
        private readonly string _connectionString;
        private readonly DbProviderFactory _factory;

        public Database(string connectionString, DbProviderFactory factory)
        {
            _connectionString = connectionString;
            _factory = factory;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = _factory.CreateConnection();
            connection.ConnectionString = _connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(CommandType.Text, query);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        /// <summary>
        /// The values become unnamed parameters, matched to the procedure's parameters by position.
        /// </summary>
        public DbCommand GetStoredProcCommand(string storedProcedureName, params object[] parameterValues)
        {
            DbCommand command = GetStoredProcCommand(storedProcedureName);
            // Enterprise Library asks the database for the procedure's parameters and gives them
            // these values in order, under their names. This stub instead sends each value as an
            // unnamed parameter, without asking the database.
            foreach (object value in parameterValues)
                AddParameter(command, string.Empty, DbType.Object, ParameterDirection.Input, value, 0);
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input, value, 0);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, ParameterDirection.Output, null, size);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[name].Value;
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(CreateCommand(commandType, commandText));
        }

        public int ExecuteNonQuery(DbTransaction transaction, CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(CreateCommand(commandType, commandText), transaction);
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return ExecuteNonQuery(command, null);
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            return Execute(command, transaction, c => c.ExecuteNonQuery());
        }

        public object ExecuteScalar(DbCommand command)
        {
            return ExecuteScalar(command, null);
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            return Execute(command, transaction, c => c.ExecuteScalar());
        }

        public DataSet ExecuteDataSet(CommandType commandType, string commandText)
        {
            return ExecuteDataSet(CreateCommand(commandType, commandText));
        }

        public DataSet ExecuteDataSet(DbTransaction transaction, CommandType commandType, string commandText)
        {
            return ExecuteDataSet(CreateCommand(commandType, commandText), transaction);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ExecuteDataSet(command, null);
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            return Execute(command, transaction, Fill);
        }

        private DbCommand CreateCommand(CommandType commandType, string commandText)
        {
            DbCommand command = _factory.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            return command;
        }

        private void AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction, object value, int size)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // In this stub, DbType.Object leaves the provider to infer the type from the value,
            // whereas Enterprise Library sets the given type in every case.
            if (dbType != DbType.Object) parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Value = value ?? DBNull.Value;
            if (size > 0) parameter.Size = size;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Runs the command in the transaction, or else on a connection of its own.
        /// </summary>
        private T Execute<T>(DbCommand command, DbTransaction transaction, Func<DbCommand, T> execute)
        {
            if (transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
                return execute(command);
            }
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                return execute(command);
            }
        }

        private DataSet Fill(DbCommand command)
        {
            DbDataAdapter adapter = _factory.CreateDataAdapter();
            adapter.SelectCommand = command;
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);
            return dataSet;
        }
    }
}
