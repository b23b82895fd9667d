/*
 * Maps one row of the DatabaseVersionScriptsRun table for the DatabaseTable base class, whose
 * load, save and delete machinery calls the overrides here. The fields mirror the columns and are
 * filled in one of three ways: from a business object through Unload, from a DataRow through
 * FillFromRow, or by Load for a given ID. An insert sends the version ID and script name and reads
 * the new ID and CreatedDate back from output parameters, while an update sends all four columns.
 * Static helpers count rows and fetch data sets through stored procedures whose names are derived
 * from the table name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Agile.DataAccess;
using Agile.Common;
using DBUpdater.Model;

namespace DBUpdater.DAL
{
    public class DatabaseVersionScriptsRunTable : DatabaseTable
    {
        #region Private members

        /// <summary>
        /// Logical database name, used by SetDatabaseName and by the static methods that look up
        /// their Database through AgileDatabase rather than taking one as an argument.
        /// </summary>
        private static readonly string __databaseName       = "Peers";
        private static readonly string __tableName          = "DatabaseVersionScriptsRun";

        private DateTime               _createdDate;
        private int                    _databaseVersionID;
        private int                    _databaseVersionScriptsRunID;
        private string                 _scriptName;


        #endregion //End private members

        /// <summary>
        /// COUNT(*) returns an int, so the direct cast holds even for an empty table, which gives
        /// 0. Runs without a transaction.
        /// </summary>
        public static int GetRecordCount(Database database)
        {
            string sqlCommand = @"
SELECT 
	Count(*)
FROM 
	DatabaseVersionScriptsRun
";
            DbCommand command = database.GetSqlStringCommand(sqlCommand);
            return (int) InternalExecuteScalar(database, command, null);
        }

        #region Constructors
        /// <summary>
        /// Construct a new <c>DatabaseVersionScriptsRunTable</c> instance.
        /// </summary>
        public DatabaseVersionScriptsRunTable(Database database)
        {
            // Hands the supplied Database to the base class so this instance works against it.
            OverrideTheConnectedToDatabase(database);
        }

        private DatabaseVersionScriptsRunTable(Database database, IDatabaseVersionScriptsRun databaseVersionScriptsRun) : this(database)
        {
            Unload(databaseVersionScriptsRun);
        }

        /// <summary>
        /// The ID has to be set before Load, because InitialisePrimaryKey builds the key from
        /// _databaseVersionScriptsRunID.
        /// </summary>
        private DatabaseVersionScriptsRunTable(Database database, int databaseVersionScriptsRunID, SqlTransaction transaction) : this(database)
        {
            _databaseVersionScriptsRunID = databaseVersionScriptsRunID;
            Load(transaction);
        }

        public static DatabaseVersionScriptsRunTable Build(Database database, IDatabaseVersionScriptsRun databaseVersionScriptsRun)
        {                                                                                                            
            return new DatabaseVersionScriptsRunTable(database, databaseVersionScriptsRun);
        }

        /// <summary>
        /// Loads without a transaction by passing null explicitly.
        /// </summary>
        public static DatabaseVersionScriptsRunTable Build(Database database, int databaseVersionScriptsRunID)
        {
            return new  DatabaseVersionScriptsRunTable(database, databaseVersionScriptsRunID, null);
        }

        public static DatabaseVersionScriptsRunTable Build(Database database, int databaseVersionScriptsRunID, SqlTransaction transaction)
        {
            // This overload refuses a null transaction, whereas the two-argument overload passes
            // null on purpose.
            ArgumentValidation.CheckForNullReference(transaction, "transaction");
            return new  DatabaseVersionScriptsRunTable(database, databaseVersionScriptsRunID, transaction);
        }

        /// <summary>
        /// Fills the fields straight from an already-fetched row, with no database call.
        /// </summary>
        public static DatabaseVersionScriptsRunTable Build(Database database, DataRow row)
        {
            ArgumentValidation.CheckForNullReference(row, "row");
            DatabaseVersionScriptsRunTable returnValue = new DatabaseVersionScriptsRunTable(database);
            returnValue.FillFromRow(row);
            return returnValue;
        }
        #endregion //End Constructors

        #region Public members

        #region Properties

        protected override string TableName
        {
            get
            {
                return __tableName;
            }
        }
        #endregion //End Properties


        #region Methods
        /// <summary>
        /// The only rule is a non-null, non-empty ScriptName; a name of spaces passes. Each message
        /// line ends in CRLF, and the Trim check means "no messages" yields Success.
        /// </summary>
        public override ActionResult Validate()
        {
            StringBuilder completeMessage = new StringBuilder();
			if (_scriptName == null || _scriptName == String.Empty)
				completeMessage.Append("ScriptName is a mandatory field.\r\n");
            if (completeMessage.ToString().Trim() == String.Empty) 
                return ActionResult.Success; 
            return ActionResult.Failed(completeMessage.ToString());
        }

        #endregion //End Methods

        public class Testing
        {
            /// <summary>
            /// Sets the private script name directly, for example to an empty string so that
            /// Validate fails.
            /// </summary>
            public static void SetScriptName(DatabaseVersionScriptsRunTable databaseVersionScriptsRunTable, string newValue)
            {
                databaseVersionScriptsRunTable._scriptName = newValue;
            }
        }
        #endregion //End public members

        #region Protected members
        #region Properties
        protected override void SetDatabaseName()
        {
            DatabaseName = __databaseName;
        }
        #endregion		

        #region Methods
        /// <summary>
        /// The update sends all four columns. A CreatedDate on the same date as Dates.NullDate is
        /// sent as DBNull instead of a value.
        /// </summary>
        protected override void AddParametersForUpdate(DbCommand command)
        {
			Database.AddInParameter(command, "@DatabaseVersionScriptsRunID", DbType.Int32, _databaseVersionScriptsRunID);
			Database.AddInParameter(command, "@DatabaseVersionID", DbType.Int32, _databaseVersionID);
			Database.AddInParameter(command, "@ScriptName", DbType.String, _scriptName);
			if (_createdDate.SameDate(Dates.NullDate))
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, DBNull.Value);
			else
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, _createdDate);
        }

        /// <summary>
        /// The insert sends no ID or date. Both come back as output parameters, sized 4 and 8, and
        /// FillInsertOutputParameters reads them.
        /// </summary>
        protected override void AddParametersForInsert(DbCommand command)
        {
			Database.AddInParameter(command, "@DatabaseVersionID", DbType.Int32, _databaseVersionID);
			Database.AddInParameter(command, "@ScriptName", DbType.String, _scriptName);
			Database.AddOutParameter(command, "@DatabaseVersionScriptsRunID", DbType.Int32, 4);
			Database.AddOutParameter(command, "@CreatedDate", DbType.DateTime, 8);
        }

        /// <summary>
        /// Single-column key built from the current ID value, so the ID must be set before this
        /// runs.
        /// </summary>
        protected override void InitialisePrimaryKey()
        {
            ColumnCollection primaryKeyColumns = ColumnCollection.Build();
            Column idColumn = Column.Build("DatabaseVersionScriptsRunID", _databaseVersionScriptsRunID);
            primaryKeyColumns.Add(idColumn);

            PrimaryKey = PrimaryKeyVarchar.Build(primaryKeyColumns);
        }

        protected void Unload(IDatabaseVersionScriptsRun databaseVersionScriptsRun)
        {
			_databaseVersionScriptsRunID = databaseVersionScriptsRun.DatabaseVersionScriptsRunID;
			_databaseVersionID = databaseVersionScriptsRun.DatabaseVersionID;
			_scriptName = databaseVersionScriptsRun.ScriptName;
			_createdDate = databaseVersionScriptsRun.CreatedDate;
        }

        /// <summary>
        /// Null CreatedDate values are skipped, leaving the field as it was, which is
        /// default(DateTime) on a new instance. The other columns go through the SafeInt and
        /// SafeString conversions.
        /// </summary>
        protected override void FillFromRow(DataRow row)
        {
			_databaseVersionScriptsRunID = CommonFunctions.SafeInt(row["DatabaseVersionScriptsRunID"]);
			_databaseVersionID = CommonFunctions.SafeInt(row["DatabaseVersionID"]);
			_scriptName = CommonFunctions.SafeString(row["ScriptName"]);
			if(row["CreatedDate"] != DBNull.Value) _createdDate = (DateTime) row["CreatedDate"];
        }		

        /// <summary>
        /// Reads back the ID and CreatedDate produced by the insert. The CreatedDate cast is
        /// unguarded, so a DBNull there throws InvalidCastException.
        /// </summary>
        protected override void FillInsertOutputParameters(DbCommand command)
        {
			_databaseVersionScriptsRunID = CommonFunctions.SafeInt(Database.GetParameterValue(command, "@DatabaseVersionScriptsRunID"));
			_createdDate = (DateTime) Database.GetParameterValue(command, "@CreatedDate");
        }

        #endregion //End Methods
        #endregion //End Protected members
        public int DatabaseVersionScriptsRunID
        {
            get
            {
                return _databaseVersionScriptsRunID;
            }
        }

        public int DatabaseVersionID
        {
            get
            {
                return _databaseVersionID;
            }
        }

        public string ScriptName
        {
            get
            {
                return _scriptName;
            }
        }

        public DateTime CreatedDate
        {
            get
            {
                return _createdDate;
            }
        }

        #region Static Methods
        /// <summary>
        /// Counts rows through the base-class helper, by database and table name, inside the given
        /// transaction.
        /// </summary>
        public static int GetRecordCount(SqlTransaction transaction)
        {
            return GetRecordCount (__databaseName, __tableName, transaction);
        }

        /// <summary>
        /// Uses the "Peers" database from AgileDatabase and calls the stored procedure named
        /// CleanTableName(table) + "SelectAll".
        /// </summary>
        public static DataSet GetAll()
        {
            Database database = AgileDatabase.GetInstance().GetDatabase(__databaseName);
            string procedureName = CleanTableName(__tableName) + "SelectAll";
            DbCommand command = database.GetStoredProcCommand(procedureName);
            return InternalExecuteDataSet(database, command, null);
        }

        /// <summary>
        /// Here CleanTableName is applied to the joined name rather than to the table name alone.
        /// </summary>
        public static DataSet GetAll(Database database)
        {
            string procedureName = CleanTableName(__tableName + "SelectAll");
            DbCommand command = database.GetStoredProcCommand(procedureName);
            return InternalExecuteDataSet(database, command, null);
        }

		public static DataSet GetFor(IDatabaseVersion databaseVersion)
		{
			// Runs without a transaction.
			return GetFor(databaseVersion, null);
		}
		/// <summary>
		/// Always uses the "Peers" database from AgileDatabase rather than a supplied one. The
		/// version ID is passed as the procedure's only positional parameter.
		/// </summary>
		public static DataSet GetFor(IDatabaseVersion databaseVersion, SqlTransaction transaction)
		{
			Database database = AgileDatabase.GetInstance().GetDatabase(__databaseName);
			string procedureName = CleanTableName(__tableName) + "_GetForDatabaseVersion";
			DbCommand command = database.GetStoredProcCommand(procedureName, new object [] {databaseVersion.DatabaseVersionID});	
			return InternalExecuteDataSet(database, command, transaction);
		}

        #endregion //End Static Methods
    }
}
