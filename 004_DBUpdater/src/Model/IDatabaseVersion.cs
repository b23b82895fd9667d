using System;

namespace DBUpdater.Model
{
	/// <summary>
	/// Summary description for IDatabaseVersion.
	/// </summary>
	public interface IDatabaseVersion
	{
		/// <summary>
		/// Identifies one recorded database version.
		/// </summary>
		int DatabaseVersionID {get;}
		int BuildVersion {get;}
		DateTime CreatedDate {get;}

	}
}
