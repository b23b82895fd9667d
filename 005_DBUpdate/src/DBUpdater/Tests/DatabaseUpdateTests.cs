/*
 * Tests DatabaseUpdater against the DBUpdaterTest database: loading the environment, rejecting
 * environments it does not accept, and running change scripts. The fixture passes itself to
 * DatabaseUpdater.Build as the observer. Some tests clear the cached ApplicationEnvironment once
 * they finish.
 */
using System;
using System.Diagnostics;

using Microsoft.Practices.EnterpriseLibrary.Data;
using DBUpdater.Biz;
using NUnit.Framework;
using Agile.Common.Environments;
using Agile.Common;
using Agile.DataAccess;
using Agile.Common.Framework;

namespace DBUpdater.Tests
{
    [TestFixture]
    public class DatabaseUpdateTests : TransactedTestBase, IObserver
    {
		/// <summary>
		/// Writes any non-null state it is given to the debug output.
		/// </summary>
		public void Notify(object state)
		{
			if (state != null)
				Debug.WriteLine(state.ToString());
		}

		[Test]
		public void GetEnvironmentTests()
		{
			DatabaseUpdater dbu = DatabaseUpdater.Build(this);
			Assert.AreEqual("TestEnvironmentFileDoNotRemove", dbu.Environment.ToString(),
				"Check the environment has loaded up correctly");

			ApplicationEnvironment.GetInstance().ClearCache();
		}

		/// <summary>
		/// The test passes only if Build throws InvalidEnvironmentException for the Production
		/// environment.
		/// </summary>
		[Test, ExpectedException(typeof(InvalidEnvironmentException))]
		public void InValidProductionEnvironmentTests()
		{
			DatabaseUpdater dbu = DatabaseUpdater.Build(this, AgileEnvironment.Build("Production"));
		}

		[Test]
		public void RunUpdatesTests()
		{
			Database db = AgileDatabase.GetInstance().GetDatabase("DBUpdaterTest");
			ApplicationEnvironment env = ApplicationEnvironment.GetInstance();

			DatabaseUpdater dbu = DatabaseUpdater.Build(this);
			dbu.LoadChangeScriptsFrom(env.WorkingDirectory);

			// Renames and saves the already-run record for NewUpdate.sql while the script itself
			// stays in AllChangeScripts, so that script should no longer count as run.
			DatabaseVersionScriptsRun scriptRun = dbu.ScriptsAlreadyRun.GetItem("NewUpdate.sql");
			scriptRun.ScriptName = "ChangedForTheRunUpdatesTest.sql";
			scriptRun.Save();
			Assert.IsTrue(dbu.AllChangeScripts.Contains("NewUpdate.sql"),
				"Check AllChangeScripts collection contains NewUpdate.sql");

			// Record 101 is read before the updates run. It is saved again later to put back the
			// ScriptName that the NewUpdate script changes.
			DatabaseVersionScriptsRun vs = DatabaseVersionScriptsRun.Build(db, 101);
			Assert.IsTrue(dbu.AllChangeScripts.Contains(vs.ScriptName),
				"Check AllChangeScripts collection contains PreviouslyRunUpdate.sql");

			DatabaseVersion currentBuild = DatabaseVersion.GetCurrentVersion(db);
			int rowCount = DatabaseVersionScriptsRun.GetRowCount(db);

			try
			{
				// The first run should raise the build version by one and add one row to
				// DatabaseVersionScriptsRun.
				dbu.RunUpdates();
				Assert.AreEqual("NewNameForTest", DatabaseVersionScriptsRun.Build(db, 101).ScriptName,
					"Check that for the first record in DatabaseVersionScriptsRun the ScriptName is "
					+ "'NewNameForTest' (this is what the NewUdpate script does)");
				Assert.AreEqual(currentBuild.BuildVersion + 1, DatabaseVersion.GetCurrentVersion(db).BuildVersion,
					"Check the current DB version is previousCurrent + 1");
				Assert.AreEqual(rowCount + 1, DatabaseVersionScriptsRun.GetRowCount(db),
					"Check the number of rows in DatabaseVersionScriptsRun is previous + 1");

				dbu.LoadScriptsAlreadyRun(db);
				Assert.IsTrue(dbu.ScriptsAlreadyRun.Contains("NewUpdate.sql"),
					"Check PreviouslyRunScripts collection contains NewUpdate");

                // Restores record 101's original ScriptName, so the second run should find nothing
                // new to run.
                vs.Save();

				// Running again must leave the version and the row count unchanged.
				dbu.RunUpdates();
				Assert.AreEqual(currentBuild.BuildVersion + 1, DatabaseVersion.GetCurrentVersion(db).BuildVersion,
					"Check the current DB version is STILL currentBuild + 1");
				Assert.AreEqual(rowCount + 1, DatabaseVersionScriptsRun.GetRowCount(db),
					"Check the number of rows in DatabaseVersionScriptsRun is STILL previous + 1");
			}
			finally
			{
				// In the finally block, so the cache is cleared even when an assert fails.
				ApplicationEnvironment.GetInstance().ClearCache();
			}
		}

		[Test, ExpectedException(typeof(InvalidEnvironmentException))]
		public void ValidEnvironmentRequiredTests()
		{
			// The Development and TestEnvironmentFileDoNotRemove environments are built first.
			// Only the unknown SomethingElse environment is meant to throw.
			DatabaseUpdater dbu = DatabaseUpdater.Build(this, AgileEnvironment.Build("Development"));
			dbu = DatabaseUpdater.Build(this, AgileEnvironment.Build("TestEnvironmentFileDoNotRemove"));
			ApplicationEnvironment.GetInstance().ClearCache();


			dbu = DatabaseUpdater.Build(this, AgileEnvironment.Build("SomethingElse"));
			dbu.ToString();
		}
    }
}
