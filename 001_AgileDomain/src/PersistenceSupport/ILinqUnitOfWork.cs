/*
 * Adds LINQ querying over reference types to a disposable unit of work.
 */
using System;
using System.Linq;

namespace Agile.Domain.PersistenceSupport
{
	public interface ILinqUnitOfWork : IUnitOfWork, IDisposable
	{
		IQueryable<T> Query<T>() where T : class;
	}
}
