/*
 * Dispatches a command; the result-bearing overload returns a sequence of results rather than one
 * value.
 */
using System.Collections.Generic;

namespace Agile.Domain.Commands
{
	public interface ICommandProcessor
	{
		void Process<TCommand>(TCommand command) where TCommand : ICommand;
		IEnumerable<TResult> Process<TCommand, TResult>(TCommand command) where TCommand : ICommand<TResult>;
	}
}
