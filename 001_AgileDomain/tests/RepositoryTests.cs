/*
 * Tests the in-memory, cached and adapter repositories, LINQ specifications combined with &, | and
 * !, and IdentityMap. SetUp builds ann (40), bob (50) and amy (20), and a repository holding only
 * ann and bob, so every test starts from the same two people. Older and NamedA are the
 * specifications that get combined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Agile.Domain.Model;
using Agile.Domain.PersistenceSupport;
using Agile.Domain.Specifications;
using NUnit.Framework;

namespace Agile.Domain.Tests
{
	public class Older : LinqSpecification<Person>
	{
		readonly int age;
		public Older(int age) { this.age = age; }
		public override Expression<Func<Person, bool>> MatchingCriteria { get { return p => p.Age > age; } }
	}

	public class NamedA : LinqSpecification<Person>
	{
		public override Expression<Func<Person, bool>> MatchingCriteria { get { return p => p.Name.StartsWith("A"); } }
	}

	[TestFixture]
	public class RepositoryTests
	{
		Person ann, bob, amy;
		InMemoryRepositoryWithTypedId<Person, int> people;

		[SetUp]
		public void SetUp()
		{
			ann = new Person { Id = 1, Name = "Ann", Age = 40 };
			bob = new Person { Id = 2, Name = "Bob", Age = 50 };
			amy = new Person { Id = 3, Name = "Amy", Age = 20 };
			people = new InMemoryRepositoryWithTypedId<Person, int>(new[] { ann, bob });
		}

		/// <summary>
		/// Sorts the names so assertions do not depend on the order a repository yields its items.
		/// </summary>
		static string[] Names(IEnumerable<Person> items)
		{
			return items.Select(p => p.Name).OrderBy(n => n).ToArray();
		}

		[Test]
		public void InMemoryRepositoryStoresByIdAndQueries()
		{
			people.Save(amy);
			Assert.AreSame(bob, people.Get(2));
			CollectionAssert.AreEqual(new[] { "Amy", "Ann" }, Names(people.Query().Where(p => p.Name.StartsWith("A"))));
			people.Delete(1);
			Assert.AreEqual(2, people.Count);
			Assert.Throws<KeyNotFoundException>(() => people.Get(1));
		}

		[Test]
		public void DuplicateIdThrowsOnSaveAndInInitialItems()
		{
			// Save refuses an id already held, and so does a constructor given the same entity
			// twice; SaveOrUpdate instead replaces the entity held under id 1.
			Assert.Throws<ArgumentException>(() => people.Save(new Person { Id = 1 }));
			Assert.Throws<ArgumentException>(() => new InMemoryRepositoryWithTypedId<Person, int>(new[] { ann, ann }));
			people.SaveOrUpdate(amy = new Person { Id = 1, Name = "Amy" });
			Assert.AreSame(amy, people.Get(1));
		}

		[Test]
		public void CachedRepositoryServesReadsFromItsCacheAndWritesThrough()
		{
			var cached = new CachedRepositoryWithTypedId<Person, int>(people);
			// Update goes only to the inner repository, after the cache was filled at
			// construction, so the cache still answers id 1 with ann. Delete through the cache
			// removes bob from both.
			people.Update(new Person { Id = 1, Name = "Other" });
			Assert.AreSame(ann, cached.Get(1));
			cached.Delete(bob);
			CollectionAssert.AreEqual(new[] { "Other" }, Names(people));
			CollectionAssert.AreEqual(new[] { "Ann" }, Names(cached.GetAll()));

			var changed = new Person { Id = 1, Name = "Changed" };
			cached.Update(changed);
			Assert.AreSame(changed, cached.Get(1));
			cached.Save(amy);
			CollectionAssert.AreEqual(new[] { "Amy", "Changed" }, Names(cached.GetAll()));
		}

		[Test]
		public void CachedRepositoryLoadsAMissingIdFromTheInnerRepositoryOnce()
		{
			var cached = new CachedRepositoryWithTypedId<Person, int>(people);
			people.Save(amy);
			// Count is 2 because the cache holds what the inner repository had at construction.
			// Get(3) loads amy from the inner repository and keeps her, so she is still returned
			// after the inner delete, and Count becomes 3.
			Assert.AreEqual(2, cached.Count);
			Assert.AreSame(amy, cached.Get(3));
			people.Delete(3);
			Assert.AreSame(amy, cached.Get(3));
			Assert.AreEqual(3, cached.Count);
		}

		[Test]
		public void AdapterRepositoryExposesAdaptedItems()
		{
			var names = new AdapterRepositoryWithTypedId<Person, string, int, string>(people, p => p.Name);
			CollectionAssert.AreEquivalent(new[] { "Ann", "Bob" }, names.Query().ToArray());
			Assert.AreEqual(2, names.Count);
			// The adapter projects each Person to its name for queries and Count, but Get by an
			// adapted value throws NotSupportedException.
			Assert.Throws<NotSupportedException>(() => names.Get("Ann"));
		}

		[Test]
		public void SpecificationsCombineOnItemsAndQueries()
		{
			people.Save(amy);
			var older = new Older(30);
			var namedA = new NamedA();
			// With amy saved, Ann and Bob are older than 30, and Ann and Amy start with A. The
			// intersection is Ann, the union is all three, and the negation of older is Amy.
			CollectionAssert.AreEqual(new[] { "Ann" }, Names((older & namedA).SatisfyingElementsFrom(people.Query())));
			CollectionAssert.AreEqual(new[] { "Amy", "Ann", "Bob" }, Names((older | namedA).SatisfyingElementsFrom(people.Query())));
			CollectionAssert.AreEqual(new[] { "Amy" }, Names((!older).SatisfyingElementsFrom(people.Query())));
			Assert.IsTrue((!namedA).IsSatisfiedBy(bob));
			Assert.IsFalse((older & !namedA).IsSatisfiedBy(ann));
			CollectionAssert.AreEqual(new[] { "Bob" }, Names(people.Where(older & !namedA)));
		}

		[Test]
		public void IdentityMapFindsHeldEntitiesAndFallsBackToTheFetcher()
		{
			var map = new IdentityMap();
			map.AddRange(new[] { ann, bob });
			// Fetchers map an entity type to a function from id to entity, and Find uses it when
			// the id is not held.
			map.Fetchers[typeof(Person)] = id => new Person { Id = id, Name = "Fetched" };
			Assert.AreSame(ann, map.Find<Person>(1));
			Assert.AreEqual("Fetched", map.Find<Person>(9).Name);
			Assert.AreEqual("Fetched", map.Find<Person>(9).Name, "a fetched entity is not kept");
		}

		[Test]
		public void IdentityMapRemoveReportsWhetherTheEntityWasHeld()
		{
			var map = new IdentityMap();
			map.Add(ann);
			// With no fetcher and the id not held, Find gives null and Remove gives false.
			Assert.IsNull(map.Find<Person>(2), "no fetcher gives null");
			Assert.IsFalse(map.Remove<Person>(2));
			Assert.IsTrue(map.Remove<Person>(1));
			Assert.IsNull(map.Find<Person>(1));
			Assert.IsFalse(map.Remove(ann));
		}
	}
}
