/*
 * Exercises the insert, update, delete and load paths of the table classes against the
 * DBUpdaterTest database. NUnit runs TransactedTestBase's SetUp before this fixture's own. So
 * every row written here sits in a test transaction that is rolled back after each test.
 */
using System;
using Agile.Common;
using Agile.DataAccess;
using DBUpdater.Biz;
using Microsoft.Practices.EnterpriseLibrary.Data;
using NUnit.Framework;

namespace DBUpdater.Tests
{
	/// <summary>
	/// Saving, loading and deleting rows through the table classes' stored procedures.
	/// </summary>
	[TestFixture]
	public class DatabaseTableTests : TransactedTestBase
	{
		private Database _db;

		[SetUp]
		public void GetDatabase()
		{
			_db = AgileDatabase.GetInstance().GetDatabase("DBUpdaterTest");
		}

		[Test]
		public void SaveInsertsANewRowThenUpdatesIt()
		{
			int rowCount = DatabaseVersionScriptsRun.GetRowCount(_db);
			// The first Save is expected to insert, with the insert's output parameters filling in
			// the ID and the created date.
			DatabaseVersionScriptsRun run = DatabaseVersionScriptsRun.Build(_db, DatabaseVersion.GetCurrentVersion(_db), "Inserted.sql");
			run.Save();

			int id = ((DBUpdater.Model.IDatabaseVersionScriptsRun)run).DatabaseVersionScriptsRunID;
			Assert.Greater(id, 102, "The insert gives the new row's identity");
			Assert.AreEqual(DateTime.Today, run.CreatedDate.Date, "The insert gives the date the database set");
			Assert.AreEqual(rowCount + 1, DatabaseVersionScriptsRun.GetRowCount(_db));

			run.ScriptName = "Updated.sql";
			// Now that the ID is set, Save takes the Update path.
			run.Save();
			Assert.AreEqual(rowCount + 1, DatabaseVersionScriptsRun.GetRowCount(_db), "A saved row is updated, not inserted again");
			Assert.AreEqual("Updated.sql", DatabaseVersionScriptsRun.Build(_db, id).ScriptName);

			// Delete passes no transaction, so, like Save, it falls back to the test transaction.
			run.Delete();
			Assert.AreEqual(rowCount, DatabaseVersionScriptsRun.GetRowCount(_db));
		}

		[Test]
		public void SaveRefusesWhatFailsValidation()
		{
			int rowCount = DatabaseVersionScriptsRun.GetRowCount(_db);
			DatabaseVersionScriptsRun run = DatabaseVersionScriptsRun.Build(_db, DatabaseVersion.GetCurrentVersion(_db), "");
			try
			{
				// Validate fails on the empty name, so Save throws before any command is built and
				// the row count stays the same.
				run.Save();
				Assert.Fail("A run without a script name was saved");
			}
			catch (AgileCommonException ex)
			{
				StringAssert.Contains("ScriptName is a mandatory field.", ex.Message);
			}
			Assert.AreEqual(rowCount, DatabaseVersionScriptsRun.GetRowCount(_db));
		}

		[Test, ExpectedException(typeof(AgileCommonException))]
		public void LoadOfAMissingRowThrows()
		{
			// The test expects building from a key with no row to throw, as Load does when Select
			// returns no row.
			DatabaseVersion.Build(_db, 999999);
		}
	}
}
