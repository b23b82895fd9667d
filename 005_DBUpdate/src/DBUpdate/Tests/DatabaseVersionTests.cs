/*
 * Checks against the DBUpdaterTest database that creating the next version gives a build number
 * exactly one above the current version's.
 */
using NUnit.Framework;
using Microsoft.Practices.EnterpriseLibrary.Data;
using DBUpdater.Biz;
using Agile.DataAccess;

namespace DBUpdate.Tests
{
	[TestFixture]
	public class DatabaseVersionTests : TransactedTestBase
	{
		[Test]
		public void CreateNextVersionTests()
		{
			Database db = AgileDatabase.GetInstance().GetDatabase("DBUpdaterTest");
			DatabaseVersion current = DatabaseVersion.GetCurrentVersion(db);
			// The current version is read before the next one is created, so the comparison uses
			// the build number from before the new version existed.
			DatabaseVersion next = DatabaseVersion.CreateNextVersion(db);

			Assert.AreEqual(current.BuildVersion + 1, next.BuildVersion,
				"Check it has gone up by one");
		}
	}
}
