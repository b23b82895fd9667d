/*
 * Maps one row of the DatabaseVersion table for the DatabaseTable base class, following the same
 * pattern as the scripts-run table: the fields are filled from a business object, a DataRow or a
 * Load by ID. GetCurrentVersion finds the highest DatabaseVersionID and loads that row, using the
 * same transaction for both steps. An insert sends the build number and creation date and reads
 * back only the new ID, while an update sends all three columns. Validate requires a creation
 * date.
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
    public class DatabaseVersionTable : DatabaseTable
    {
        #region Private members

        private static readonly string __databaseName       = "Peers";
        private static readonly string __tableName          = "DatabaseVersion";

        private int                    _buildVersion;
        private DateTime               _createdDate;
        private int                    _databaseVersionID;


        #endregion //End private members

        /// <summary>
        /// Example: with rows whose IDs are 1, 2 and 5, this loads row 5 whatever their
        /// BuildVersion values are.
        /// </summary>
        public static DatabaseVersionTable GetCurrentVersion(Database database, SqlTransaction transaction)
        {
            string sqlCommand = @"
SELECT 
	Max(DatabaseVersionID)
FROM 
	DatabaseVersion
";
            DbCommand command = database.GetSqlStringCommand(sqlCommand);
            // The transaction is passed to both the MAX query and the Load, so both see the same
            // transactional state.
            int maximumVersionID = (int) InternalExecuteScalar(database, command, transaction);
            return Build(database, maximumVersionID, transaction);
        }

        #region Constructors
        /// <summary>
        /// Construct a new <c>DatabaseVersionTable</c> instance.
        /// </summary>
        public DatabaseVersionTable(Database database)
        {
            OverrideTheConnectedToDatabase(database);
        }

        /// <summary>
        /// Copies values from a business object, reading the ID through the explicit
        /// IDatabaseVersion member.
        /// </summary>
        private DatabaseVersionTable(Database database, IDatabaseVersion databaseVersion) : this(database)
        {
            Unload(databaseVersion);
        }

        /// <summary>
        /// The ID is set before Load because the primary key is built from it.
        /// </summary>
        private DatabaseVersionTable(Database database, int databaseVersionID, SqlTransaction transaction) : this(database)
        {
            _databaseVersionID = databaseVersionID;
            Load(transaction);
        }

        public static DatabaseVersionTable Build(Database database, IDatabaseVersion databaseVersion)
        {                                                                                                            
            return new DatabaseVersionTable(database, databaseVersion);
        }

        public static DatabaseVersionTable Build(Database database, int databaseVersionID)
        {
            return new  DatabaseVersionTable(database, databaseVersionID, null);
        }

        /// <summary>
        /// Unlike the scripts-run table's matching overload, this one accepts a null transaction,
        /// and GetCurrentVersion relies on that.
        /// </summary>
        public static DatabaseVersionTable Build(Database database, int databaseVersionID, SqlTransaction transaction)
        {
            return new  DatabaseVersionTable(database, databaseVersionID, transaction);
        }

        public static DatabaseVersionTable Build(Database database, DataRow row)
        {
            ArgumentValidation.CheckForNullReference(row, "row");
            DatabaseVersionTable returnValue = new DatabaseVersionTable(database);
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
        /// CreatedDate is the only mandatory field, judged by calendar date against Dates.NullDate.
        /// BuildVersion is not checked.
        /// </summary>
        public override ActionResult Validate()
        {
            StringBuilder completeMessage = new StringBuilder();
			if (_createdDate.SameDate(Dates.NullDate))
				completeMessage.Append("CreatedDate is a mandatory field.\r\n");
            if (completeMessage.ToString().Trim() == String.Empty) 
                return ActionResult.Success; 
            return ActionResult.Failed(completeMessage.ToString());
        }

        #endregion //End Methods

        /// <summary>
        /// Empty nested class with no members.
        /// </summary>
        public class Testing
        {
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
        /// The update sends all three columns. A null-date CreatedDate is sent as DBNull.
        /// </summary>
        protected override void AddParametersForUpdate(DbCommand command)
        {
			Database.AddInParameter(command, "@DatabaseVersionID", DbType.Int32, _databaseVersionID);
			Database.AddInParameter(command, "@BuildVersion", DbType.Int32, _buildVersion);
			if (_createdDate.SameDate(Dates.NullDate))
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, DBNull.Value);
			else
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, _createdDate);
        }

        /// <summary>
        /// Unlike the scripts-run table, the creation date here comes from the caller
        /// (CreateNextVersion passes DateTime.Now). Only the ID is returned as an output parameter.
        /// </summary>
        protected override void AddParametersForInsert(DbCommand command)
        {
			Database.AddInParameter(command, "@BuildVersion", DbType.Int32, _buildVersion);
			if (_createdDate.SameDate(Dates.NullDate))
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, DBNull.Value);
			else
				Database.AddInParameter(command, "@CreatedDate", DbType.DateTime, _createdDate);
			Database.AddOutParameter(command, "@DatabaseVersionID", DbType.Int32, 4);
        }

        /// <summary>
        /// Single-column key built from the current _databaseVersionID.
        /// </summary>
        protected override void InitialisePrimaryKey()
        {
            ColumnCollection primaryKeyColumns = ColumnCollection.Build();
            Column idColumn = Column.Build("DatabaseVersionID", _databaseVersionID);
            primaryKeyColumns.Add(idColumn);

            PrimaryKey = PrimaryKeyVarchar.Build(primaryKeyColumns);
        }

        /// <summary>
        /// Copies from any IDatabaseVersion. Save and Delete in the business object use it to fill
        /// this table object.
        /// </summary>
        protected void Unload(IDatabaseVersion databaseVersion)
        {
			_databaseVersionID = databaseVersion.DatabaseVersionID;
			_buildVersion = databaseVersion.BuildVersion;
			_createdDate = databaseVersion.CreatedDate;
        }

        /// <summary>
        /// A null CreatedDate leaves the field unchanged. The ID and build number go through
        /// SafeInt.
        /// </summary>
        protected override void FillFromRow(DataRow row)
        {
			_databaseVersionID = CommonFunctions.SafeInt(row["DatabaseVersionID"]);
			_buildVersion = CommonFunctions.SafeInt(row["BuildVersion"]);
			if(row["CreatedDate"] != DBNull.Value) _createdDate = (DateTime) row["CreatedDate"];
        }		

        /// <summary>
        /// Only the generated ID is read back, so CreatedDate stays at the value that was sent.
        /// </summary>
        protected override void FillInsertOutputParameters(DbCommand command)
        {
			_databaseVersionID = CommonFunctions.SafeInt(Database.GetParameterValue(command, "@DatabaseVersionID"));
        }

        #endregion //End Methods
        #endregion //End Protected members
        public int DatabaseVersionID
        {
            get
            {
                return _databaseVersionID;
            }
        }

        public int BuildVersion
        {
            get
            {
                return _buildVersion;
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
        /// Counts rows through the base-class helper inside the given transaction.
        /// </summary>
        public static int GetRecordCount(SqlTransaction transaction)
        {
            return GetRecordCount (__databaseName, __tableName, transaction);
        }

        /// <summary>
        /// The cast picks the transaction overload and passes no transaction.
        /// </summary>
        public static DataSet GetAll()
        {
            return GetAll((SqlTransaction) null);
        }
        /// <summary>
        /// Uses the "Peers" database from AgileDatabase and the stored procedure named
        /// CleanTableName(table) + "SelectAll".
        /// </summary>
        public static DataSet GetAll(SqlTransaction transaction)
        {
            Database database = AgileDatabase.GetInstance().GetDatabase(__databaseName);
            string procedureName = CleanTableName(__tableName) + "SelectAll";
            DbCommand command = database.GetStoredProcCommand(procedureName);
            return InternalExecuteDataSet(database, command, transaction);
        }

        #endregion //End Static Methods
    }
}
