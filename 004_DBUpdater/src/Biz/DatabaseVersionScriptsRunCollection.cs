/*
 * Reads the whole DatabaseVersionScriptsRun table into a collection of DatabaseVersionScriptsRun
 * items and finds them by script name. GetAll picks the transaction to read under: a test
 * transaction from ActiveTransaction if there is one, otherwise the caller's transaction,
 * otherwise none. Contains relies on GetItem, which does a linear scan.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Agile.Common;
using Agile.DataAccess;

namespace DBUpdater.Biz
{
	/// <summary>
	/// Summary description for DatabaseVersionScriptsRunCollection.
	/// </summary>
	public class DatabaseVersionScriptsRunCollection: AgileCollection
	{
		private DatabaseVersionScriptsRunCollection()
		{
		}

		#region -- Properties --

		/// <summary>
		/// Get DatabaseVersionScriptsRun from index
		/// </summary>
		public DatabaseVersionScriptsRun this[int index]
		{
			get { return (DatabaseVersionScriptsRun)InnerList[index]; }
		}

		private static string SQLForSelectAllFromDatabaseVersionScriptsRun
		{
			get
			{
				// The query has no WHERE or ORDER BY, so it returns every recorded script run in
				// whatever order the server chooses.
				return @"
SELECT 
	DatabaseVersionScriptsRunID 
	, DatabaseVersionID 
	,  ScriptName
	,  CreatedDate
FROM 
	DatabaseVersionScriptsRun
";
			}
		}
		#endregion

		#region -- Public Method --

		/// <summary>
		/// Creates a new, empty collection.
		/// </summary>
		public static DatabaseVersionScriptsRunCollection Build()
		{
			return new DatabaseVersionScriptsRunCollection();
		}

		/// <summary>
		/// Add all DatabaseVersionScriptsRun items of another collection.
		/// </summary>
		public void AddRange(DatabaseVersionScriptsRunCollection databaseVersionScriptsRun)
		{
			foreach (DatabaseVersionScriptsRun run in databaseVersionScriptsRun)
			{
				this.Add(run);
			}
		}

		#endregion

		#region -- Internal Methods --

		public void Add(DatabaseVersionScriptsRun file)
		{
			InnerList.Add(file);
		}

		public static DatabaseVersionScriptsRunCollection GetAll(Database database, SqlTransaction transaction)
		{

			// A test transaction, when one exists, replaces the transaction passed in. The read
			// then runs inside it.
			SqlTransaction tx = (SqlTransaction)ActiveTransaction.GetTestTransaction(database);

			if (tx != null)
			{
				transaction = tx;
			}

			DataSet ds;

			if (transaction == null)
			{
				ds = database.ExecuteDataSet(CommandType.Text, SQLForSelectAllFromDatabaseVersionScriptsRun);
			}
			else
			{
				ds = database.ExecuteDataSet(transaction, CommandType.Text, SQLForSelectAllFromDatabaseVersionScriptsRun);
			}

			DatabaseVersionScriptsRunCollection retval = Build();

			// Each row becomes an item that carries a DatabaseVersion built from its id.
			// CreatedDate is turned back into a DateTime by parsing its string form.
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				DatabaseVersionScriptsRun file = DatabaseVersionScriptsRun.Build(database,
					(int)row["DatabaseVersionScriptsRunID"],
					DatabaseVersion.Build(database, (int)row["DatabaseVersionID"]),
					row["ScriptName"].ToString(),
					DateTime.Parse(row["CreatedDate"].ToString())
					);

				retval.Add(file);
			}

			return retval;
		}

		public bool Contains(string scriptName)
		{
			return this.GetItem(scriptName) != null;
		}

		/// <summary>
		/// Names are compared exactly and with case sensitivity, so "a.sql" and "A.sql" do not
		/// match. If a name appears twice, the first item added is returned.
		/// </summary>
		public DatabaseVersionScriptsRun GetItem(string scriptName)
		{
			foreach (DatabaseVersionScriptsRun item in this)
			{
				if (item.ScriptName == scriptName)
				{
					return item;
				}
			}
			return null;
		}

		#endregion
	}
}
