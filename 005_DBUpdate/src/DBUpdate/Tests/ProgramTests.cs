/*
 * Runs the built command-line updater under mono in a new temporary folder for each test, then
 * checks its exit code and printed text. SetUp makes the folder with a GUID suffix and a prefix
 * file. Each test writes its change scripts beneath that folder, and Run starts the program there
 * and joins its output. TearDown deletes the folder and everything in it. The GUID also goes into
 * table names, so each run makes tables the database has not seen before.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace DBUpdate.Tests
{
	/// <summary>
	/// Runs DBUpdate.Cmd as a user does, against the DBUpdaterDevelopment database of the SQL Server
	/// stand-in, with change scripts of unique names in a folder of the test's own.
	/// </summary>
	[TestFixture]
	public class ProgramTests
	{
		private DirectoryInfo _root;
		private string _id;

		[SetUp]
		public void MakeFolder()
		{
			_id = Guid.NewGuid().ToString("N");
			_root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ProgramTests" + _id));
			Write("SQL/DatabaseInstanceNamePrefix.txt", "DBUpdater");
		}

		[TearDown]
		public void RemoveFolder()
		{
			_root.Delete(true);
		}

		private string Write(string relativePath, string contents)
		{
			FileInfo file = new FileInfo(Path.Combine(_root.FullName, relativePath));
			file.Directory.Create();
			File.WriteAllText(file.FullName, contents);
			return file.FullName;
		}

		/// <summary>
		/// Runs the program in the test's folder; gives its exit code and what it printed.
		/// </summary>
		private int Run(out string output, params string[] args)
		{
			// Only the program path is quoted; each argument is passed as it stands, joined by
			// single spaces.
			ProcessStartInfo start = new ProcessStartInfo("mono",
				"\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBUpdate.Cmd.exe") + "\" " + string.Join(" ", args));
			start.WorkingDirectory = _root.FullName;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEndAsync().Result;
				// Standard error is read to its end before standard output, but its text goes
				// after the output. So StartsWith checks what was printed to standard output,
				// unless that is empty.
				output = process.StandardOutput.ReadToEnd() + error;
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Test]
		public void HelpPrintsTheSwitches()
		{
			string output;
			Assert.AreEqual(0, Run(out output, "HELP"));
			StringAssert.StartsWith("Valid switches:", output);
		}

		[Test]
		public void RunsNewScriptsInNameOrderOnce()
		{
			// 002 is written before 001, but its insert needs the table that 001 creates, so the
			// test passes only if scripts run in name order. Its GO line splits it into two
			// batches.
			Write("SQL/ChangeScripts/002_Fill" + _id + ".sql",
				"INSERT INTO T" + _id + " (Id, GOODS) VALUES (1, 'a~b')\r\nGO\r\nINSERT INTO T" + _id + " (Id) VALUES (4)");
			Write("SQL/ChangeScripts/001_Create" + _id + ".sql", "CREATE TABLE T" + _id + " (Id INT,\r\nGOODS NVARCHAR(10))");
			// The script under _nonTransactional counts as the third of the three scripts run.
			Write("SQL/ChangeScripts/_nonTransactional/003_Fill" + _id + ".sql", "INSERT INTO T" + _id + " (Id) VALUES (2)");

			string output;
			Assert.AreEqual(0, Run(out output, "/eDevelopment", "/d" + _root.FullName), output);
			StringAssert.Contains("3 scripts run (in total against all databases.)", output);

			// The second run, without /e, must find all three scripts recorded and run none.
			Assert.AreEqual(0, Run(out output, "/d" + _root.FullName), output);
			StringAssert.Contains("0 scripts run", output);
		}

		[Test]
		public void AFailingScriptIsRolledBack()
		{
			Write("SQL/ChangeScripts/001_Create" + _id + ".sql", "CREATE TABLE T" + _id + " (Id INT)");
			string failing = Write("SQL/ChangeScripts/002_Fail" + _id + ".sql", "INSERT INTO NoSuchTable" + _id + " (Id) VALUES (1)");

			string output;
			Assert.AreNotEqual(0, Run(out output, "/d" + _root.FullName));
			// The expected text names the missing table with this test's GUID, so it can only come
			// from this run's script.
			StringAssert.Contains("EXCEPTION: no such table: NoSuchTable" + _id, output);
			StringAssert.Contains("Rollback successfully completed", output);

			// Had the table been kept, creating it again would fail.
			File.Delete(failing);
			// With the failing script gone, only 001 runs again, which shows that its earlier run
			// was not recorded.
			Assert.AreEqual(0, Run(out output, "/d" + _root.FullName), output);
			StringAssert.Contains("1 scripts run", output);
		}

		[Test]
		public void RefusesWhatIsNotValid()
		{
			string output;
			// Three arguments, one more than the limit named in the message.
			Assert.AreNotEqual(0, Run(out output, "/eDevelopment", "/d.", "/x"));
			StringAssert.StartsWith("More than two arguments supplied.", output);

			Assert.AreNotEqual(0, Run(out output, "/eProduction"));
			StringAssert.StartsWith("The Production environment is not valid on this machine", output);

			// On a Staging machine Staging is valid, but needs a folder named with /d.
			Write("Environment.txt", "Staging");
			// Environment.txt is written to the working directory that the program is started in;
			// without /d this run is expected to fail.
			Assert.AreNotEqual(0, Run(out output, "/eStaging"));
			StringAssert.StartsWith("A base directory must be supplied for the Staging environment", output);
		}
	}
}
