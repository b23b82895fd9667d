/*
 * Contract for reacting to a domain event; because T is contravariant, a handler of a base event
 * type also accepts derived events.
 */
namespace Agile.Domain.Events
{
	public interface IDomainEventHandler<in T> where T : IDomainEvent
	{
		void Handle(T @event);
	}
}
