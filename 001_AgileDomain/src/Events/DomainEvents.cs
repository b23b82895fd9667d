using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;

namespace Agile.Domain.Events {
    public static class DomainEvents {
        [System.ThreadStatic] //so that each thread has its own callbacks
        private static List<System.Delegate> actions;

        //Register a callback for the given domain event
        public static void Register<T>(System.Action<T> callback) where T : IDomainEvent {
            if (actions == null)
                actions = new List<System.Delegate>();

            actions.Add(callback);
        }

        //Clears callbacks passed to Register on the current thread
        public static void ClearCallbacks() {
            // Nulling the list rather than clearing it lets Register recreate it lazily on this
            // thread.
            actions = null;
        }

        //Raises the given domain event
        public static void Raise<T>(T @event) where T : IDomainEvent {

            // Container handlers run first, then this thread's callbacks. ServiceLocator.Current
            // must be set before any Raise.
            foreach (var handler in ServiceLocator.Current.GetAllInstances<IDomainEventHandler<T>>())
                handler.Handle(@event);

            if (actions != null) {
                // Callbacks registered for other event types are skipped.
                foreach (var action in actions.OfType<System.Action<T>>())
                    action(@event);
            }
        }
    }
}
