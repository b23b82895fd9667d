/*
 * Tests the model base types: Entity validation and ToString, Invoice totals over its lines, and
 * the priority carried by a command handler's attribute. Person carries data annotations, and Ping
 * with PingHandler form a command with a string result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Agile.Domain.Commands;
using Agile.Domain.Model;
using NUnit.Framework;

namespace Agile.Domain.Tests
{
	public class Person : Entity
	{
		[Required] public string Name { get; set; }
		[System.ComponentModel.DataAnnotations.Range(0, 120)] public int Age { get; set; }
	}

	public class Ping : ICommand<string> { }

	[CommandHandlerPriority(5)]
	public class PingHandler : ICommandHandler<Ping, string>
	{
		public string Handle(Ping command) { return "pong"; }
	}

	[TestFixture]
	public class ModelTests
	{
		[Test]
		public void EntityValidatesEveryAnnotationAndPrintsTypeAndId()
		{
			var person = new Person { Id = 3, Age = 200 };
			Assert.IsFalse(person.IsValid());
			// Name is null and fails Required, and Age 200 fails Range(0, 120), so both member
			// names come back.
			CollectionAssert.AreEquivalent(new[] { "Name", "Age" }, person.Validate().SelectMany(r => r.MemberNames));
			Assert.AreEqual("Person[3]", person.ToString());
			person.Name = "Ann";
			person.Age = 30;
			Assert.IsTrue(person.IsValid());
		}

		[Test]
		public void InvoiceTotalsSumItsLines()
		{
			var invoice = new Invoice<string, string, string>();
			Assert.AreEqual(0m, invoice.Total);
			invoice.Lines.Add(new InvoiceLine<string> { TaxBase = 100m, Tax = 21m, Quantity = 2m });
			invoice.Lines.Add(new InvoiceLine<string> { TaxBase = 50m, Tax = 10.5m });
			Assert.AreEqual(150m, invoice.TaxBase);
			Assert.AreEqual(31.5m, invoice.Tax);
			// Total is TaxBase plus Tax: 100 + 50 = 150 and 21 + 10.5 = 31.5, giving 181.5.
			// Quantity 2 on the first line does not multiply its amounts.
			Assert.AreEqual(181.5m, invoice.Total);
		}

		[Test]
		public void CommandHandlerCarriesItsPriority()
		{
			// CommandHandlerPriority is found when asking for PriorityAttribute, so it derives
			// from it.
			var attribute = (PriorityAttribute)Attribute.GetCustomAttribute(typeof(PingHandler), typeof(PriorityAttribute));
			Assert.AreEqual(5, attribute.Priority);
			Assert.AreEqual("pong", new PingHandler().Handle(new Ping()));
		}
	}
}
