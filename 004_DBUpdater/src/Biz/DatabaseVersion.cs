/*
 * Reads and writes rows of the DatabaseVersion table as business objects carrying an ID, a build
 * number and a creation time. Every database step goes through a DatabaseVersionTable: loads ask
 * the table object for a row and Unload copies its fields into this object, while Save and Delete
 * build a table object from this instance through IDatabaseVersion and hand the work to it.
 * CreateNextVersion reads the current row, which is the one with the highest DatabaseVersionID,
 * and inserts a row whose build number is one higher. The overloads that take a SqlTransaction
 * keep that read and insert inside the caller's transaction.
 */
using System;
using System.Data.SqlClient;

using Agile.Common.Framework;
using Agile.DataAccess;
using DBUpdater.DAL;
using DBUpdater.Model;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DBUpdater.Biz
{
    public class DatabaseVersion : BaseBiz, IDatabaseVersion
    {
        #region Private Members

		/// <summary>
		/// Connection used for every table call on this object. It is set only in the public
		/// constructor, which every private constructor chains to.
		/// </summary>
		private readonly Database _database;
		private int              _buildVersion;
		private DateTime         _createdDate;
		/// <summary>
		/// Zero until the object is loaded or saved. Save copies back whatever key the table object
		/// holds afterwards.
		/// </summary>
		private int              _databaseVersionID;

        #endregion //End Private Members

        /// <summary>
        /// Builds a table object from the current field values and deletes through it, so the row
        /// is found by the primary key built from _databaseVersionID.
        /// </summary>
        public override void Delete()
        {
            DatabaseVersionTable databaseVersion = DatabaseVersionTable.Build(_database, this);
            databaseVersion.Delete();
        }

        /// <summary>
        /// "Current" means the row with the highest DatabaseVersionID, not the highest
        /// BuildVersion. The transaction is passed through so the read runs inside the caller's
        /// transaction.
        /// </summary>
        public static DatabaseVersion GetCurrentVersion(Database database, SqlTransaction transaction)
        {
            DatabaseVersion returnValue = new DatabaseVersion(database);
            returnValue.Unload(DatabaseVersionTable.GetCurrentVersion(database, transaction));
            return returnValue;
        }

        public static DatabaseVersion GetCurrentVersion(Database database)
        {
            DatabaseVersion returnValue = new DatabaseVersion(database);
            returnValue.Unload(DatabaseVersionTable.GetCurrentVersion(database, null));
            return returnValue;
        }

        public static DatabaseVersion CreateNextVersion(Database database, SqlTransaction transaction)
        {
            DatabaseVersion databaseVersion = GetCurrentVersion(database, transaction);
            // Example: if the current row has BuildVersion 41, the new object gets 42, local time
            // now, and ID 0 until Save returns.
            DatabaseVersion newDatabaseVersion = DatabaseVersion.Build(database, databaseVersion.BuildVersion + 1, DateTime.Now);
            Logger.Write("Created database version record: " + newDatabaseVersion.BuildVersion);
            // The new row is written in the same transaction as the read above. Save then
            // refreshes the ID from the table object.
            newDatabaseVersion.Save(transaction);
            return newDatabaseVersion;
        }
        /// <summary>
        /// Same as the overload above but without a transaction, so the read and the insert run
        /// separately. Unlike that overload, it writes no log entry.
        /// </summary>
        public static DatabaseVersion CreateNextVersion(Database database)
        {
            DatabaseVersion databaseVersion = GetCurrentVersion(database);
            DatabaseVersion newDatabaseVersion = DatabaseVersion.Build(database, databaseVersion.BuildVersion + 1, DateTime.Now);
            newDatabaseVersion.Save();
            return newDatabaseVersion;
        }

        #region Constructors

        public DatabaseVersion(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Builds an object for a row whose ID is already known, without reading the database.
        /// </summary>
        private DatabaseVersion(Database database, int databaseVersionID, int buildVersion, DateTime createdDate) : this (database)
        {
            _databaseVersionID = databaseVersionID;
            _buildVersion = buildVersion;
            _createdDate = createdDate;
        }

        /// <summary>
        /// Builds an unsaved record. The ID stays 0 until Save copies back the key produced by the
        /// insert.
        /// </summary>
        private DatabaseVersion(Database database, int buildVersion, DateTime createdDate) : this (database)
        {
            _buildVersion = buildVersion;
            _createdDate = createdDate;
        }

        /// <summary>
        /// Loads the row with this ID through the table object without a transaction.
        /// </summary>
        private DatabaseVersion(Database database, int databaseVersionID) : this (database)
        {
            Unload(DatabaseVersionTable.Build(database, databaseVersionID));
        }

        public static DatabaseVersion Build(Database database, int databaseVersionID)
        {
            return new DatabaseVersion(database, databaseVersionID);
        }

        public static DatabaseVersion Build(Database database, int databaseVersionID, int buildVersion, DateTime createdDate)
        {
            return new DatabaseVersion(database, databaseVersionID, buildVersion, createdDate);
        }

        public static DatabaseVersion Build(Database database, int buildVersion, DateTime createdDate)
        {
            return new DatabaseVersion(database, buildVersion, createdDate);
        }

        #endregion //End Constructors

        #region Public Members

        #region Properties

        /// <summary>
        /// Explicit interface member, so the ID is visible only through IDatabaseVersion.
        /// DatabaseVersionTable.Unload and DatabaseVersionScriptsRun.SetDatabaseVersion read it
        /// that way.
        /// </summary>
        int IDatabaseVersion.DatabaseVersionID {
            get { return _databaseVersionID; }
        }

        public int BuildVersion {
            get { return _buildVersion; }
        }

        public DateTime CreatedDate {
            get { return _createdDate; }
        }

        #endregion //End Properties

        /// <summary>
        /// Copies all three fields from a table object. It is used after loading and after every
        /// Save, so this object mirrors what the table object holds.
        /// </summary>
        private void Unload(DatabaseVersionTable databaseVersion)
        {
			_databaseVersionID = databaseVersion.DatabaseVersionID;
			_buildVersion = databaseVersion.BuildVersion;
			_createdDate = databaseVersion.CreatedDate;
        }

        #region Methods

        /// <summary>
        /// Save runs through a fresh table object built from this instance. Unload then picks up
        /// the key the table object holds after saving.
        /// </summary>
        public override void Save()
        {
            DatabaseVersionTable databaseVersion = DatabaseVersionTable.Build(_database, this);
            databaseVersion.Save();
            Unload(databaseVersion);
        }

        public override void Save(SqlTransaction transaction)
        {
            DatabaseVersionTable databaseVersion = DatabaseVersionTable.Build(_database, this);
            databaseVersion.Save(transaction);
            Unload(databaseVersion);
        }

        #endregion //End Methods

        #endregion //End Public Members
    }
}
