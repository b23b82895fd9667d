/*
 * Tests DomainEvents: a raised event reaches both the handlers found through the service locator
 * and the callbacks registered for its type. Locator hands out its single ShippedHandler for any
 * service type that handler implements, and nothing otherwise. SetUp installs a new Locator before
 * each test, so the Handled list starts empty. TearDown clears callbacks, so registrations from
 * one test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agile.Domain.Events;
using CommonServiceLocator;
using NUnit.Framework;

namespace Agile.Domain.Tests
{
	public class Shipped : IDomainEvent { }
	public class Cancelled : IDomainEvent { }

	public class ShippedHandler : IDomainEventHandler<Shipped>
	{
		public readonly List<Shipped> Handled = new List<Shipped>();
		public void Handle(Shipped @event) { Handled.Add(@event); }
	}

	public class Locator : ServiceLocatorImplBase
	{
		public readonly ShippedHandler Handler = new ShippedHandler();
		protected override object DoGetInstance(Type serviceType, string key) { throw new NotSupportedException(); }
		protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
		{
			// IsInstanceOfType means a request for IDomainEventHandler<Shipped> gets the handler,
			// while one for IDomainEventHandler<Cancelled> gets an empty array.
			return serviceType.IsInstanceOfType(Handler) ? new object[] { Handler } : new object[0];
		}
	}

	[TestFixture]
	public class DomainEventsTests
	{
		Locator locator;

		[SetUp]
		public void SetUp()
		{
			locator = new Locator();
			ServiceLocator.SetLocatorProvider(() => locator);
		}

		[TearDown]
		public void TearDown()
		{
			DomainEvents.ClearCallbacks();
		}

		[Test]
		public void RaiseReachesContainerHandlersAndCallbacks()
		{
			var seen = new List<Shipped>();
			DomainEvents.Register<Shipped>(seen.Add);
			var shipped = new Shipped();
			DomainEvents.Raise(shipped);
			CollectionAssert.AreEqual(new[] { shipped }, locator.Handler.Handled);
			CollectionAssert.AreEqual(new[] { shipped }, seen);
		}

		[Test]
		public void CallbacksRunOnlyForTheirOwnEventType()
		{
			int shipped = 0, cancelled = 0;
			DomainEvents.Register<Shipped>(e => shipped++);
			DomainEvents.Register<Cancelled>(e => cancelled++);
			DomainEvents.Raise(new Cancelled());
			Assert.AreEqual(0, shipped);
			Assert.AreEqual(1, cancelled);
			Assert.IsEmpty(locator.Handler.Handled);
		}

		[Test]
		public void ClearCallbacksStopsCallbacksButNotHandlers()
		{
			int calls = 0;
			DomainEvents.Register<Shipped>(e => calls++);
			DomainEvents.ClearCallbacks();
			DomainEvents.Raise(new Shipped());
			Assert.AreEqual(0, calls);
			Assert.AreEqual(1, locator.Handler.Handled.Count);
			DomainEvents.Register<Shipped>(e => calls++);
			// Only the callback registered after clearing runs, so calls ends at 1, not 2.
			DomainEvents.Raise(new Shipped());
			Assert.AreEqual(1, calls);
		}
	}
}
