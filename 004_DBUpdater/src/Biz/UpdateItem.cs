/*
 * Wraps one change-script file and a target database instance name as an item that can be listed
 * and sorted. The script's immediate parent folder decides its kind: a folder named "testing"
 * marks a testing script and "_nontransactional" marks a non-transactional one, compared after
 * lowercasing. CompareTo sorts items by file name, and AddToScriptsRun records a script against
 * the current database version inside the caller's transaction.
 */
using System;
using System.IO;
using System.Collections;

using Agile.Common.UI;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.SqlClient;

namespace DBUpdater.Biz
{
    public class UpdateItem : IAgileControlDetails, IComparable
    {
        #region Private Members

        private readonly FileInfo _changeScript;
        private readonly string _databaseInstance;
        private readonly bool _isNonTransactionalScript;
        private readonly bool _isTestingScript;

        #endregion //End Private Members

        #region Constructors

        /// <summary>
        /// Only the immediate parent folder counts. A script in "...\Testing\x.sql" is a testing
        /// script, while one in "...\Testing\Sub\x.sql" is not.
        /// </summary>
        private UpdateItem(FileInfo changeScript, string databaseInstance)
        {
            _changeScript = changeScript;
            _databaseInstance = databaseInstance;
            _isTestingScript = changeScript.Directory.Name.ToLower() == "testing";
            _isNonTransactionalScript = changeScript.Directory.Name.ToLower() == "_nontransactional";
        }

        #endregion //End Constructors

        #region Public Members

        #region Properties

        public FileInfo ChangeScript {
            get { return _changeScript; }
        }

        public bool IsNonTransactionalScript
        {
            get { return _isNonTransactionalScript; }
        }

        public bool IsTestingScript
        {
            get { return _isTestingScript; }
        }

        public string DatabaseInstance {
            get { return _databaseInstance; }
        }

        /// <summary>
        /// No child objects. This and the colour members below return null.
        /// </summary>
        public IList ChildObjects
        {
            get { return null; }
        }

        public string DisplayValue
        {
            get { return ChangeScript.Name; }
        }

        public string ForeColor
        {
            get { return null; }
        }

        public string BackColor
        {
            get { return null;}
        }

        #endregion //End Properties

        #region Methods

        public static UpdateItem Build(FileInfo changeScript, string databaseInstance)
        {
            return new UpdateItem(changeScript, databaseInstance);
        }

        /// <summary>
        /// Testing scripts are never recorded. Other scripts are attached to the version with the
        /// highest ID as seen inside this transaction, so a version created earlier in the same
        /// transaction receives the record. Only the file name is stored, not the path.
        /// </summary>
        public void AddToScriptsRun(SqlTransaction transaction, Database database)
        {
            if(IsTestingScript)
                return;
            DatabaseVersion databaseVersion = DatabaseVersion.GetCurrentVersion(database, transaction);
            DatabaseVersionScriptsRun dbScriptRun = DatabaseVersionScriptsRun.Build(database, databaseVersion, ChangeScript.Name);
            dbScriptRun.Save(transaction);
        }

        /// <summary>
        /// Orders by change script file name, ordinal, so scripts run in name order.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Ordinal comparison goes by character codes, so "010_a.sql" sorts before "9_b.sql"
            // ('0' < '9') and "B.sql" sorts before "a.sql". A non-UpdateItem argument throws
            // InvalidCastException.
            return string.CompareOrdinal(ChangeScript.Name, ((UpdateItem)obj).ChangeScript.Name);
        }

        #endregion //End Methods

        #endregion //End Public Members
    }
}
