using System;
using System.Collections;
using Agile.Common;

namespace DBUpdater.Biz
{
	/// <summary>
	/// Summary description for UpdateItemCollection.
	/// </summary>
	public class UpdateItemCollection : AgileCollection
	{
		/// <summary>
		/// Built once on first read and never reset, so items added afterwards do not appear in
		/// this list.
		/// </summary>
		private ArrayList _allDatabaseInstances;


		private UpdateItemCollection()
		{
		}

		/// <summary>
		/// Get update script from index
		/// </summary>
		public UpdateItem this[int index]
		{
			get { return (UpdateItem)InnerList[index]; }
		}

		/// <summary>
		/// Get update script by file name.
		/// </summary>
		public UpdateItem this[string fileName]
		{
			get
			{
				// Matches on file name alone across all instances, so with the same script name in
				// two databases the first added wins.
				UpdateItem file = GetUpdateItem(fileName);
				if (file == null)
					throw new AgileCommonException(string.Format("UpdateItem '{0}' does not exist in the collection.", fileName));

				return file;
			}
		}

		/// <summary>
		/// Get the list of database instances in this collection.
		/// </summary>
		public ArrayList AllDatabaseInstances
		{
			get
			{
				if (_allDatabaseInstances == null)
				{
					_allDatabaseInstances = new ArrayList();
					// Keeps the first-seen order of instances; comparison is case-sensitive here,
					// unlike FilteredBy.
					foreach(UpdateItem file in this)
					{
						if (!_allDatabaseInstances.Contains(file.DatabaseInstance))
							_allDatabaseInstances.Add(file.DatabaseInstance);
					}
				}

				return _allDatabaseInstances;
			}
		}

		/// <summary>
		/// Creates a new, empty collection.
		/// </summary>
		public static UpdateItemCollection Build()
		{
			return new UpdateItemCollection();
		}

		/// <summary>
		/// Get update script file.
		/// </summary>
		public UpdateItem GetUpdateItem(string changeScriptFileName)
		{
			foreach(UpdateItem file in this)
			{
				if (file.ChangeScript.Name.Equals(changeScriptFileName))
					return file;
			}

			return null;
		}


		/// <summary>
		/// Get update script file.
		/// </summary>
		public UpdateItem GetUpdateItem(string changeScriptFileName, string databaseInstance)
		{
			foreach(UpdateItem file in this)
			{
				if (file.ChangeScript.Name.Equals(changeScriptFileName) && file.DatabaseInstance.Equals(databaseInstance))
					return file;
			}

			return null;
		}


		/// <summary>
		/// Add a new script file.
		/// </summary>
		public void Add(UpdateItem file)
		{
			// Duplicates are silently dropped: a second file with the same name for the same
			// instance is never added, even from another folder.
			if (!Contains(file.ChangeScript.Name, file.DatabaseInstance))
				InnerList.Add(file);
		}

		/// <summary>
		/// Flag indicating whether the update item already exists in the collection for the database instance.
		/// </summary>
		public bool Contains(string changeScriptFileName, string databaseInstance)
		{
			return this.GetUpdateItem(changeScriptFileName, databaseInstance) != null;
		}

		/// <summary>
		/// Flag indicating whether the update item already exists in the collection.
		/// </summary>
		public bool Contains(string changeScriptName)
		{
			return this.GetUpdateItem(changeScriptName) != null;
		}

		/// <summary>
		/// Return the UpdateItems that match this database instance.
		/// </summary>
		public UpdateItemCollection FilteredBy(string databaseInstance)
		{
			UpdateItemCollection retval = Build();
			foreach (UpdateItem i in this)
			{
				// Case-insensitive match, so instance names differing only in case are filtered
				// together.
				if (i.DatabaseInstance.ToLower() == databaseInstance.ToLower())
					retval.Add(i);
			}
			// Sorted so scripts run in the order defined by UpdateItem's comparison rather than
			// discovery order.
			retval.Sort();
			return retval;
		}

		/// <summary>
		/// Gets Scripts from the collection that have not yet been run.
		/// If a script is not in the list of scripts already run then
		/// it is retrieved.
		/// </summary>
		public UpdateItemCollection GetTransactedScriptsToRun(DatabaseVersionScriptsRunCollection scriptsAlreadyRun)
		{
			return GetScriptsToBeRun(true, scriptsAlreadyRun);
		}

		/// <summary>
		/// Gets Scripts from the collection that have not yet been run.
		/// If a script is not in the list of scripts already run then
		/// it is retrieved.
		/// </summary>
		public UpdateItemCollection GetNonTransactionalScriptsToRun(DatabaseVersionScriptsRunCollection scriptsAlreadyRun)
		{
			return GetScriptsToBeRun(false, scriptsAlreadyRun);
		}

		/// <summary>
		/// Gets Scripts from the collection that have not yet been run.
		/// If a script is not in the list of scripts already run then
		/// it is retrieved.
		/// </summary>
		private UpdateItemCollection GetScriptsToBeRun(bool transactionalOnly, DatabaseVersionScriptsRunCollection scriptsAlreadyRun)
		{
			UpdateItemCollection retval = Build();
			foreach (UpdateItem updateScript in this)
			{
				// Skips items of the other kind: with transactionalOnly true, non-transactional
				// scripts are skipped, and the reverse.
				if (updateScript.IsNonTransactionalScript == transactionalOnly)
					continue;

				// A script counts as already run by name only, regardless of which folder or
				// instance produced it.
				DatabaseVersionScriptsRun versionScript = scriptsAlreadyRun.GetItem(updateScript.ChangeScript.Name);
				if (versionScript == null)
					retval.Add(updateScript);
			}
			retval.Sort();
			return retval;
		}
	}
}
