/*
 * Records, as business objects over the DatabaseVersionScriptsRun table, that a script name was
 * run under a given database version. Loading and saving follow the same pattern as
 * DatabaseVersion: a DatabaseVersionScriptsRunTable does the database work and Unload copies its
 * fields back into this object. The link to the version is held twice, as _databaseVersionID and
 * as a DatabaseVersion object that is loaded lazily. SetDatabaseVersion sets both so they agree.
 * GetRowCount counts the rows in the table.
 */
using System;
using System.Data.SqlClient;

using Agile.Common.Framework;
using Agile.DataAccess;
using DBUpdater.DAL;
using DBUpdater.Model;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace DBUpdater.Biz
{
    public class DatabaseVersionScriptsRun : BaseBiz, IDatabaseVersionScriptsRun
    {
        #region Private Members

		private readonly Database _database;
		private DateTime         _createdDate;
		private int              _databaseVersionID;
		private int              _databaseVersionScriptsRunID;
		private string           _scriptName;

        /// <summary>
        /// Cached version object. It stays null until SetDatabaseVersion is called or until the
        /// getter first runs with a non-zero ID.
        /// </summary>
        private DatabaseVersion    _databaseVersion = null;

        #endregion //End Private Members

        public override void Delete()
        {
            DatabaseVersionScriptsRunTable databaseVersionScriptsRun = DatabaseVersionScriptsRunTable.Build(_database, this);
            databaseVersionScriptsRun.Delete();
        }

        /// <summary>
        /// Counts every row with an inline COUNT(*) query, outside any transaction.
        /// </summary>
        public static int GetRowCount(Database database)
        {
            return DatabaseVersionScriptsRunTable.GetRecordCount(database);
        }

        #region Constructors

        public DatabaseVersionScriptsRun(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Routes the version through SetDatabaseVersion so the ID field and the cached object
        /// start out consistent.
        /// </summary>
        private DatabaseVersionScriptsRun(Database database, int databaseVersionScriptsRunID, DatabaseVersion databaseVersion, string scriptName, DateTime createdDate) : this (database)
        {
            _databaseVersionScriptsRunID = databaseVersionScriptsRunID;
            SetDatabaseVersion(databaseVersion);
            _scriptName = scriptName;
            _createdDate = createdDate;
        }

        /// <summary>
        /// Builds an unsaved record: the ID and CreatedDate stay at their defaults. On insert the
        /// table object reads both from output parameters, and Save copies them back through
        /// Unload.
        /// </summary>
        private DatabaseVersionScriptsRun(Database database, DatabaseVersion databaseVersion, string scriptName) : this (database)
        {
            SetDatabaseVersion(databaseVersion);
            _scriptName = scriptName;
        }

        /// <summary>
        /// After this load only _databaseVersionID is set. The DatabaseVersion object is fetched
        /// later by the property getter.
        /// </summary>
        private DatabaseVersionScriptsRun(Database database, int databaseVersionScriptsRunID) : this (database)
        {
            Unload(DatabaseVersionScriptsRunTable.Build(database, databaseVersionScriptsRunID));
        }

        public static DatabaseVersionScriptsRun Build(Database database, int databaseVersionScriptsRunID)
        {
            return new DatabaseVersionScriptsRun(database, databaseVersionScriptsRunID);
        }

        public static DatabaseVersionScriptsRun Build(Database database, int databaseVersionScriptsRunID, DatabaseVersion databaseVersion, string scriptName, DateTime createdDate)
        {
            return new DatabaseVersionScriptsRun(database, databaseVersionScriptsRunID, databaseVersion,scriptName, createdDate);
        }

        public static DatabaseVersionScriptsRun Build(Database database, DatabaseVersion databaseVersion, string scriptName)
        {
            return new DatabaseVersionScriptsRun(database, databaseVersion, scriptName);
        }

        #endregion //End Constructors

        #region Public Members

        #region Properties

        public DatabaseVersion DatabaseVersion
        {
            get
            {
                // An ID of 0 means no version is linked, so the getter returns null without
                // touching the database. Once loaded, the object is cached, and Unload changes
                // only the ID, so a cached object is kept as it is.
                if (_databaseVersion == null && _databaseVersionID != 0)
                    _databaseVersion = DatabaseVersion.Build(_database, _databaseVersionID);
                return _databaseVersion;
            }
        }

        int IDatabaseVersionScriptsRun.DatabaseVersionScriptsRunID {
            get { return _databaseVersionScriptsRunID; }
        }

        public int DatabaseVersionID {
            get { return _databaseVersionID; }
        }

        /// <summary>
        /// The only settable property. The table's Validate treats a null or empty name as invalid.
        /// </summary>
        public string ScriptName {
            get { return _scriptName; }
            set { _scriptName = value; }
        }

        public DateTime CreatedDate {
            get { return _createdDate; }
        }

        #endregion //End Properties

        /// <summary>
        /// Copies the four column values from a table object and leaves the cached _databaseVersion
        /// alone.
        /// </summary>
        private void Unload(DatabaseVersionScriptsRunTable databaseVersionScriptsRun)
        {
			_databaseVersionScriptsRunID = databaseVersionScriptsRun.DatabaseVersionScriptsRunID;
			_databaseVersionID = databaseVersionScriptsRun.DatabaseVersionID;
			_scriptName = databaseVersionScriptsRun.ScriptName;
			_createdDate = databaseVersionScriptsRun.CreatedDate;
        }

        #region Methods

        /// <summary>
        /// Saves inside the caller's transaction, then copies back the key and CreatedDate held by
        /// the table object.
        /// </summary>
        public override void Save(SqlTransaction transaction)
        {
            DatabaseVersionScriptsRunTable databaseVersionScriptsRun = DatabaseVersionScriptsRunTable.Build(_database, this);
            databaseVersionScriptsRun.Save(transaction);
            Unload(databaseVersionScriptsRun);
        }

        public override void  Save()
        {
            DatabaseVersionScriptsRunTable databaseVersionScriptsRun = DatabaseVersionScriptsRunTable.Build(_database, this);
            databaseVersionScriptsRun.Save();
            Unload(databaseVersionScriptsRun);
        }

        /// <summary>
        /// The cast is needed because DatabaseVersionID is an explicit interface member of
        /// DatabaseVersion. Passing an unsaved version stores ID 0, which the getter then treats as
        /// no version. Passing null fails when the ID is read.
        /// </summary>
        public void SetDatabaseVersion(DatabaseVersion databaseVersion)
        {
            _databaseVersion = databaseVersion;
            _databaseVersionID = ((IDatabaseVersion) databaseVersion).DatabaseVersionID;
        }

        #endregion //End Methods

        #endregion //End Public Members

    }
}
