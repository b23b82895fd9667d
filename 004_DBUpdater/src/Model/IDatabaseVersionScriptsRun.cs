using System;

namespace DBUpdater.Model
{
	/// <summary>
	/// Summary description for IDatabaseVersionScriptsRun.
	/// </summary>
	public interface IDatabaseVersionScriptsRun
	{
		/// <summary>
		/// Links the run record to the version it was recorded under.
		/// </summary>
		int DatabaseVersionScriptsRunID {get;}
		int DatabaseVersionID {get;}
		string ScriptName {get;}
		DateTime CreatedDate {get;}

	}
}
