using System;

namespace Agile.Domain.PersistenceSupport
{
	/// <summary>
	/// L'interface generale de comportement transactionel en base de donnee 
	/// </summary>
	public interface IDatabaseContext
	{
		/// <summary>
		/// Depart de transaction
		/// </summary>
		IDisposable BeginTransaction();

		/// <summary>
		/// confirmer de la transaction
		/// </summary>
		void Commit();
		
		/// <summary>
		/// forcer la synchronisation
		/// </summary>
		void Flush();

		/// <summary>
		/// Annulation de la transaction
		/// </summary>
		void Rollback();
	}
}
