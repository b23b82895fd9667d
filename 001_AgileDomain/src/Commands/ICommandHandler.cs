/*
 * Handler contracts for commands: one performs a command, and the other returns the result type
 * its ICommand<TResult> declares.
 */
namespace Agile.Domain.Commands
{
	public interface ICommandHandler<in TCommand> where TCommand : ICommand
	{
		void Handle(TCommand command);
	}

	public interface ICommandHandler<in TCommand, out TResult> where TCommand : ICommand<TResult>
	{
		TResult Handle(TCommand command);
	}
}
