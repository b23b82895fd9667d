namespace Agile.Domain.Events
{
	/// <summary>
	/// Marks a domain event that DomainEvents can raise.
	/// </summary>
	public interface IDomainEvent
	{
	}
}
