namespace Agile.Domain.Commands
{
	/// <summary>
	/// Marks a command handled without a result.
	/// </summary>
	public interface ICommand
	{
	}

	/// <summary>
	/// Marks a command whose handlers return a TResult.
	/// </summary>
	public interface ICommand<TResult>
	{
	}
}
