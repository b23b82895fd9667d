/*
 * Persistence session contract: get by an untyped id, list, save and delete, with the transaction
 * run through begin, commit and rollback.
 */
using System;
using System.Collections.Generic;

namespace Agile.Domain.PersistenceSupport
{
	public interface IUnitOfWork : IDisposable
	{
		void Delete(object value);
		void Rollback();
		void Commit();
		void BeginTransaction();
		T Get<T>(object id);
		IEnumerable<T> List<T>() where T : class;
		void Save(object value);
	}
}
