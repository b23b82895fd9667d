using NUnit.Framework;

namespace Agile.DataAccess
{
    /// <summary>
    /// Each test runs inside test transactions that are rolled back after it, so it leaves the
    /// databases as it found them.
    /// </summary>
    public abstract class TransactedTestBase
    {
        [SetUp]
        public void StartTestTransactions()
        {
            ActiveTransaction.StartTestTransactions();
        }

        [TearDown]
        public void RollbackTestTransactions()
        {
            ActiveTransaction.RollbackTestTransactions();
        }
    }
}
