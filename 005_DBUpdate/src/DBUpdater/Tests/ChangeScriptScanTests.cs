/*
 * Checks how the updater scans a folder tree for change scripts: which files it takes, which
 * database instance each one goes to, and how they are sorted and split into transacted and
 * non-transactional runs. SetUp builds one tree that mixes scripts to be taken with ones to be
 * skipped. TearDown deletes the tree and clears the cached application environment, so the next
 * test picks its environment afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agile.Common;
using Agile.Common.Environments;
using DBUpdater.Biz;
using NUnit.Framework;

namespace DBUpdater.Tests
{
	/// <summary>
	/// The updater's scan of a folder tree for change scripts, and the environments it runs in.
	/// </summary>
	[TestFixture]
	public class ChangeScriptScanTests : IObserver
	{
		private DirectoryInfo _root;

		/// <summary>
		/// The updater is built with an observer; this fixture ignores whatever it is notified of.
		/// </summary>
		public void Notify(object state)
		{
		}

		[SetUp]
		public void MakeFolderTree()
		{
			_root = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "ScanTests" + Guid.NewGuid().ToString("N")));
			Write("Shop/SQL/DatabaseInstanceNamePrefix.txt", "Shop");
			// The scan is expected to take 000, 001 and 002 in every environment, and 004 only in
			// Development and Build. It should leave out the vssscc file, the _svn script and 005,
			// which has no prefix file above it.
			Write("Shop/SQL/ChangeScripts/Release2/002_AddColumn.sql", "");
			Write("Shop/SQL/ChangeScripts/001_CreateTable.sql", "");
			Write("Shop/SQL/ChangeScripts/Release2/Shop.vssscc", "");
			Write("Shop/SQL/ChangeScripts/_svn/003_Hidden.sql", "");
			Write("Shop/SQL/ChangeScripts/Testing/004_TestData.sql", "");
			Write("Shop/SQL/ChangeScripts/_nonTransactional/000_Index.sql", "");
			Write("Shop/Other/ChangeScripts/005_NoPrefix.sql", "");
		}

		[TearDown]
		public void RemoveFolderTree()
		{
			_root.Delete(true);
			ApplicationEnvironment.GetInstance().ClearCache();
		}

		private void Write(string relativePath, string contents)
		{
			FileInfo file = new FileInfo(Path.Combine(_root.FullName, relativePath));
			file.Directory.Create();
			File.WriteAllText(file.FullName, contents);
		}

		private static List<string> Names(UpdateItemCollection items)
		{
			List<string> names = new List<string>();
			foreach (UpdateItem item in items)
				names.Add(item.DatabaseInstance + ":" + item.ChangeScript.Name);
			return names;
		}

		[Test]
		public void ScanSkipsTestingOutsideDevelopmentAndSortsByName()
		{
			DatabaseUpdater dbu = DatabaseUpdater.Build(this);
			dbu.LoadChangeScriptsFrom(_root);

			// The filter is given in capitals but is expected to match ShopTest, which is the
			// prefix joined to the default environment's name.
			UpdateItemCollection scripts = dbu.AllChangeScripts.FilteredBy("SHOPTEST");
			// 000 comes first even though it sits under _nonTransactional, and 002 follows 001
			// even though it sits deeper, in Release2.
			Assert.AreEqual(new[] { "ShopTest:000_Index.sql", "ShopTest:001_CreateTable.sql", "ShopTest:002_AddColumn.sql" },
				Names(scripts).ToArray());
			Assert.IsTrue(scripts[0].IsNonTransactionalScript);

			// With no runs recorded, every script is still to run, split by folder: the single
			// _nonTransactional script goes on its own.
			DatabaseVersionScriptsRunCollection noneRun = DatabaseVersionScriptsRunCollection.Build();
			Assert.AreEqual(new[] { "ShopTest:001_CreateTable.sql", "ShopTest:002_AddColumn.sql" },
				Names(scripts.GetTransactedScriptsToRun(noneRun)).ToArray());
			Assert.AreEqual(new[] { "ShopTest:000_Index.sql" },
				Names(scripts.GetNonTransactionalScriptsToRun(noneRun)).ToArray());
		}

		[Test]
		public void ScanTakesTestingScriptsInDevelopmentAndBuild()
		{
			foreach (string environment in new[] { "Development", "Build" })
			{
				DatabaseUpdater dbu = DatabaseUpdater.Build(this, AgileEnvironment.Build(environment));
				dbu.LoadChangeScriptsFrom(_root);

				UpdateItem testData = dbu.AllChangeScripts["004_TestData.sql"];
				Assert.AreEqual("Shop" + environment, testData.DatabaseInstance);
				Assert.IsTrue(testData.IsTestingScript);
				Assert.AreEqual(4, Names(dbu.AllChangeScripts).Count);
				// Clears the environment cached by this pass before the next pass, as TearDown
				// does between tests.
				ApplicationEnvironment.GetInstance().ClearCache();
			}
		}

		[Test]
		public void EachSQLFolderTakesItsOwnPrefix()
		{
			// A_ReadMe.txt sorts ahead of the prefix file in the same SQL folder, yet the expected
			// instance is ZooTest.
			Write("Zoo/SQL/A_ReadMe.txt", "");
			Write("Zoo/SQL/DatabaseInstanceNamePrefix.txt", "Zoo");
			Write("Zoo/SQL/ChangeScripts/006_Animals.sql", "");
			DatabaseUpdater dbu = DatabaseUpdater.Build(this);
			dbu.LoadChangeScriptsFrom(_root.GetDirectories("Shop")[0]);
			dbu.LoadChangeScriptsFrom(_root.GetDirectories("Zoo")[0]);

			Assert.AreEqual("ZooTest", dbu.AllChangeScripts["006_Animals.sql"].DatabaseInstance);
		}
	}
}
