using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Agile.Common;
using Agile.Common.Environments;
using Agile.DataAccess;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DBUpdater.Biz
{
	/// <summary>
	/// Runs database change scripts against the database instances.
	/// </summary>
	public class DatabaseUpdater
	{
		#region -- Class Variables --

		/// <summary>
		/// UI Observer
		/// </summary>
		private readonly IObserver _observer;

		/// <summary>
		/// Holds the execution environment
		/// </summary>
		private readonly ApplicationEnvironment applicationEnviroment = ApplicationEnvironment.GetInstance();

		/// <summary>
		/// Holds only the last database loaded; ProcessAllChangeScripts reloads it for every
		/// instance.
		/// </summary>
		private DatabaseVersionScriptsRunCollection _scriptsAlreadyRun = null;
		private UpdateItemCollection changeScripts = null;
		/// <summary>
		/// Set while scanning folders; each script takes the prefix current when its file is
		/// reached.
		/// </summary>
		private string currentDatabasePrefix;

		#endregion

		#region -- Constructors --

		private DatabaseUpdater(IObserver observer)
		{
			ArgumentValidation.CheckForNullReference(observer, "observer");

			_observer = observer;
		}

		private DatabaseUpdater(IObserver observer, AgileEnvironment environment)
			: this(observer)
		{
			ArgumentValidation.CheckForNullReference(environment, "environment");

			//Make sure the environment is a valid option.
			ApplicationEnvironment.CheckEnvironmentIsValid(environment);

			applicationEnviroment.SetEnvironmentIfAbsolutelyNecessary(environment);
		}
		#endregion

		#region -- Public Methods --

		public static DatabaseUpdater Build(IObserver observer, AgileEnvironment environment)
		{
			ArgumentValidation.CheckForNullReference(environment, "environment");

			// Never true, since the check above throws on null.
			if (environment == null)
				return new DatabaseUpdater(observer);
			else
				return new DatabaseUpdater(observer, environment);
		}

		public static DatabaseUpdater Build(IObserver observer)
		{
			return new DatabaseUpdater(observer);
		}

		#endregion

		#region -- Properties --

		/// <summary>
		/// Gets all scripts that have already been run against this database.
		/// </summary>
		public DatabaseVersionScriptsRunCollection ScriptsAlreadyRun
		{
			get {
				// Lazily loaded outside any transaction, using the current prefix plus environment
				// as the instance name.
				if (_scriptsAlreadyRun == null)
					LoadScriptsAlreadyRun(Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(this.GetCompleteDatabaseInstanceName()));
				return _scriptsAlreadyRun;
			}
		}

		/// <summary>
		/// Checks whether data creation scripts should be ignored.  Either a development or build environment.
		/// </summary>
		private bool IgnoreTestDataCreationScripts
		{
			// True outside development and build, meaning the Testing folders are skipped.
			get {
				if (this.Environment is DevelopmentEnvironment)
					return false;

				if (this.Environment is BuildEnvironment)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Provides access to all of the change scripts found.
		/// Creates the collection if it does not exist yet.
		/// </summary>
		public UpdateItemCollection AllChangeScripts
		{
			get {
				if (changeScripts == null)
				{
					changeScripts = UpdateItemCollection.Build();
				}
				return changeScripts;
			}
		}

		/// <summary>
		/// Gets the application environment (NOTE The environment will only be defaulted one time for this session).
		/// </summary>
		public AgileEnvironment Environment
		{
			get { return applicationEnviroment.Environment; }
		}
		#endregion

		#region -- Private Methods --

		private string GetCompleteDatabaseInstanceName()
		{
			// Instance name is prefix followed by environment, e.g. prefix "Sales" in environment
			// "Dev" gives "SalesDev".
			StringBuilder retval = new StringBuilder(currentDatabasePrefix);
			//If this code is executed in the Test Environment then we compare the environment
			//for the Database Instance.
			if(applicationEnviroment.IsTestEnvironment)
			{
				retval.Append(applicationEnviroment.EnvironmentForDatabaseInstance);
			}
			else
				retval.Append(applicationEnviroment.Environment);

			return retval.ToString();
		}

		#region -- Update Methods --

		public int RunUpdates()
		{
			DirectoryInfo directoryToPromote =
				ApplicationEnvironment.GetInstance().WorkingDirectory;

			return this.RunUpdates(directoryToPromote);
		}

		public int RunUpdates(DirectoryInfo directoryToPromote)
		{
			this._observer.Notify(string.Format("{0} Environment - Database Update commencing....", this.Environment));
			this._observer.Notify(string.Format("Root Directory - '{0}'.", directoryToPromote.FullName));


			LoadChangeScripts(directoryToPromote);

			return ProcessAllChangeScripts();
		}

		private int ProcessAllChangeScripts()
		{
			int totalScriptCount = 0;

			// Each database gets its own transaction; a failure rethrows and stops later
			// databases, while earlier ones stay committed.
			foreach (object oDatabaseInstance in this.AllChangeScripts.AllDatabaseInstances)
			{
				int databaseScriptCount = 0;

				string databaseInstance = oDatabaseInstance.ToString();
				Database database = DatabaseFactory.CreateDatabase(databaseInstance);

				//Find Active Transaaction.
				string transactionName = "DBUpdateProcessChangeScripts";
				SqlTransaction tx =
					(SqlTransaction)ActiveTransaction.GetActiveTransaction(database, transactionName);

				this._observer.Notify("Commencing Updates On: " + databaseInstance);

				UpdateItemCollection scriptsToRun = this.AllChangeScripts.FilteredBy(databaseInstance);

				try
				{
					//Ensure that we load data that exists in our database version table.
					this.LoadScriptsAlreadyRun(database, tx);

					UpdateItemCollection transactedScriptsToRun = scriptsToRun.GetTransactedScriptsToRun(
						this._scriptsAlreadyRun);
					databaseScriptCount += ProcessScripts(database, transactedScriptsToRun, tx);

					// A new version row is created only when at least one transactional script
					// ran.
					if (databaseScriptCount > 0)
						DatabaseVersion.CreateNextVersion(database, tx);

					//Commit all updates.
					ActiveTransaction.CommitActiveTransaction(transactionName);
					this._observer.Notify("Transaction COMMIT performed successfully.");

					//Process any Non-Transactional scripts.
					UpdateItemCollection nonTransactedScriptsToRun = scriptsToRun.GetNonTransactionalScriptsToRun(
						this._scriptsAlreadyRun);
					// Runs with no transaction; if one fails, the rollback below cannot undo its
					// earlier statements.
					databaseScriptCount += this.ProcessScripts(database, nonTransactedScriptsToRun, null);
				}
				catch(Exception ex)
				{
					this._observer.Notify("EXCEPTION: " + ex.Message);
					this._observer.Notify("Database update changes are being rolled back.");

					//Rollback any database changes.
					ActiveTransaction.RollbackActiveTransaction(transactionName);
					this._observer.Notify("Rollback successfully completed");
					throw;
				}
				finally
				{
					this._observer.Notify("Finished Updates On: " + databaseInstance);
				}

			
				Logger.Write(string.Format("{0} scripts run against {1}", databaseScriptCount, databaseInstance), "Trace");
				totalScriptCount += databaseScriptCount;
			}

			Logger.Write(string.Format("{0} scripts run in total.", totalScriptCount), "Trace");
			return totalScriptCount;
		}

		private int ProcessScripts(Database database, UpdateItemCollection scriptsToRun, SqlTransaction transaction)
		{
			ArgumentValidation.CheckForNullReference(database, "database");
			ArgumentValidation.CheckForNullReference(scriptsToRun, "scriptsToRun");

			if (transaction == null)
				this._observer.Notify("Start Processing NON-Transactional scripts....");
			else
				this._observer.Notify("Start Processing Transactional scripts....");

			int idxCurrentScript = 0;

			foreach(UpdateItem fileToRun in scriptsToRun)
			{
				string scriptContents = Files.GetFileContents(fileToRun.ChangeScript);

				this._observer.Notify("Executing: " + fileToRun.ChangeScript.Name);

				//Check whether scripts need to be split by checking for 'GO' keyword
				string[] allScriptsInFile = this.SplitGOStatements(scriptContents);

				for(int idx = 0; idx < allScriptsInFile.Length; idx++)
				{
					string sqlToRun = allScriptsInFile[idx];
					// Empty batches come from a leading GO or from consecutive separators and are
					// skipped.
					if (sqlToRun.Trim().Equals(string.Empty))
						continue;

					if (fileToRun.IsNonTransactionalScript)
					{
						database.ExecuteNonQuery(CommandType.Text, sqlToRun);
					}
					else
					{
						// A transactional script must never run without the transaction, otherwise
						// it would escape the rollback.
						if (transaction == null)
							throw new ApplicationException("Transaction cannot be null.");

						database.ExecuteNonQuery(transaction, CommandType.Text, sqlToRun);
					}
				}

				//Store information about what script was run and when.
				if (transaction == null)
					fileToRun.AddToScriptsRun(null, database);
				else
					fileToRun.AddToScriptsRun(transaction, database);

				idxCurrentScript++;
			}

			return idxCurrentScript;
		}

		private string[] SplitGOStatements(string allSqlToRun)
		{
			// Only a GO that stands alone at the start of a line is matched, in upper or all lower
			// case; a mixed-case "Go" or a word such as GOTO is not split.
			const string goDelimiter = @"\r\n(?:GO|go)(?=\s|$)";
			return Regex.Split(allSqlToRun, goDelimiter);
		}

		public void LoadScriptsAlreadyRun(Database database, SqlTransaction transaction)
		{
			this._scriptsAlreadyRun =
				DatabaseVersionScriptsRunCollection.GetAll(database, transaction);
		}

		public void LoadScriptsAlreadyRun(Database database)
		{
			this._scriptsAlreadyRun =
				DatabaseVersionScriptsRunCollection.GetAll(database, null);
		}



		#endregion

		#region -- Changes Scripts File Methods --
		/// <summary>
		/// Loads all changes scripts from Changes folder rooted at baseDirectory.
		/// </summary>
		/// <param name="baseDirectory"></param>
		public void LoadChangeScriptsFrom(DirectoryInfo baseDirectory)
		{
			LoadChangeScripts(baseDirectory);
		}

		private void LoadChangeScripts(DirectoryInfo directory)
		{
			Files.LoopThroughSubDirectories(directory, new Files.PerformActionOnDirectory (FindSQLDirectories));
		}

		private void FindSQLDirectories(DirectoryInfo subDirectory)
		{
			if (subDirectory.Name == "SQL")
			{
				System.Diagnostics.Debug.WriteLine("Found SQL Directory: " + subDirectory.FullName);
				currentDatabasePrefix = null;
				Files.GoThroughFilesIn(subDirectory,new Files.PerformActionOnFile(this.LoadDatabaseInstancePrefixName));
			}
		}

		private void LoadDatabaseInstancePrefixName(FileInfo file)
		{
			// The prefix holds for the rest of this SQL folder's files once its prefix file is read.
			if (file.Name == "DatabaseInstanceNamePrefix.txt")
				currentDatabasePrefix = Files.GetFileContents(file);

			// Folders seen before any prefix file is found contribute no scripts.
			if (string.IsNullOrEmpty(currentDatabasePrefix))
				return;

			System.Diagnostics.Debug.WriteLine("Found DatabaseInstanceName file in: " + file.Directory.FullName);

			// This search runs for every file once a prefix is set, so the same ChangeScripts
			// folder may be scanned repeatedly; duplicates are dropped by Add.
			Files.LoopThroughSubDirectories(file.Directory, new Files.PerformActionOnDirectory (this.FindChangeScriptsDirectory));

		}

		private void FindChangeScriptsDirectory(DirectoryInfo subSQLDirectory)
		{
			if (subSQLDirectory.Name == "ChangeScripts")
			{
				// Subfolders named "_svn" are excluded from the scan.
				Files.LoopThroughSubDirectories(subSQLDirectory,new Files.PerformActionOnDirectory (this.AddAllFiles),"_svn");
			}
		}

		private void AddAllFiles(DirectoryInfo directory)
		{
			//Inspect each file in this directory.
			//Ignore Test data if we are not run in local or dev mode.


			//Ignore Testing Directories
			if (directory.Name.ToLower() == "testing" && IgnoreTestDataCreationScripts)
			{
				_observer.Notify("Ignored all scripts in 'Testing' directory.");
				return;
			}
			Files.GoThroughFilesIn(directory, new Files.PerformActionOnFile(this.AddFileToChangeScriptsCollection));
		}

		private void AddFileToChangeScriptsCollection(FileInfo file)
		{
			// Source-control and tool metadata files are never treated as scripts.
			if (Files.IsTheRightFileType(file, "scc") ||
				Files.IsTheRightFileType(file, "vssscc")||
				Files.IsTheRightFileType(file, "resharperoptions"))
				return;

			if (this.Environment is DevelopmentEnvironment ||
				this.Environment is BuildEnvironment ||
				this.Environment is DbUpdateTestingEnvironment)
			{
				//Do not ignore Northwind if we are running it from our development or build environments.
			}
			else
			{
				//Ignore Northwind from production and staging environments.
				if (currentDatabasePrefix.ToLower() == "northwind")
					return;
			}
			//Add this file to our collection.
			AllChangeScripts.Add(UpdateItem.Build(file, GetCompleteDatabaseInstanceName()));
		}
		#endregion
	}
}
#endregion
