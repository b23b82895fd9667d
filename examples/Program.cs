/*
 * Walks through the Agile domain library from a console, printing each result. It covers
 * validation attributes on an entity, in-memory, cached and adapting repositories, composed LINQ
 * specifications, an identity map with a fetcher, a command handler that raises a domain event,
 * invoice totals and JSON results. The sections share one countries repository. Execute renders an
 * MVC ActionResult without a web server by giving it a response that writes to a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Agile.Domain;
using Agile.Domain.Commands;
using Agile.Domain.Events;
using Agile.Domain.Model;
using Agile.Domain.PersistenceSupport;
using Agile.Domain.Specifications;
using Agile.Web.Mvc;
using CommonServiceLocator;
using Newtonsoft.Json;

class Customer : Entity {
    [Required] public string Name { get; set; }
    [Range(18, 120)] public int Age { get; set; }
}

/// <summary>
/// Matches countries whose name starts with the prefix. StartsWith is case-sensitive here, so "S"
/// matches Spain and Sweden but would not match a lowercase name.
/// </summary>
class NamedLike : LinqSpecification<Country> {
    readonly string prefix;
    public NamedLike(string prefix) { this.prefix = prefix; }
    public override Expression<Func<Country, bool>> MatchingCriteria { get { return c => c.Name.StartsWith(prefix); } }
}

class HasIso : LinqSpecification<Country> {
    public override Expression<Func<Country, bool>> MatchingCriteria { get { return c => c.IsoCode2 != null; } }
}

class CountryRenamed : IDomainEvent { public Country Country; public string OldName; }

class AuditHandler : IDomainEventHandler<CountryRenamed> {
    public void Handle(CountryRenamed e) { Console.WriteLine("  handler: {0} was {1}", e.Country, e.OldName); }
}

class Locator : ServiceLocatorImplBase {
    /// <summary>
    /// A single instance is the first of all instances, or null when there are none.
    /// </summary>
    protected override object DoGetInstance(Type t, string key) { return DoGetAllInstances(t).FirstOrDefault(); }
    /// <summary>
    /// Only the CountryRenamed handler type yields anything, with a new AuditHandler on each call;
    /// any other type gives an empty sequence.
    /// </summary>
    protected override IEnumerable<object> DoGetAllInstances(Type t) {
        if (t == typeof(IDomainEventHandler<CountryRenamed>)) yield return new AuditHandler();
    }
}

class Rename : ICommand<string> { public Country Country; public string Name; }

/// <summary>
/// Main reads this priority of 10 back by reflection.
/// </summary>
[CommandHandlerPriority(10)]
class RenameHandler : ICommandHandler<Rename, string> {
    public string Handle(Rename c) {
        // The old name is kept before it is overwritten so that both the event and the result can
        // show it; renaming France to Francia returns "France -> Francia".
        var old = c.Country.Name;
        c.Country.Name = c.Name;
        DomainEvents.Raise(new CountryRenamed { Country = c.Country, OldName = old });
        return old + " -> " + c.Name;
    }
}

static class Program {
    static void Main() {
        Console.WriteLine("== Entities");
        // Name is left null and Age 12 is below the range's lower bound of 18, so both attributes
        // are broken.
        var customer = new Customer { Id = 7, Age = 12 };
        Console.WriteLine("{0} valid: {1}", customer, customer.IsValid());
        foreach (var r in customer.Validate()) Console.WriteLine("  " + r.ErrorMessage);

        Console.WriteLine("== Repositories");
        var countries = new InMemoryRepositoryWithTypedId<Country, int>(new[] {
            new Country { Id = 1, Name = "Spain", IsoCode2 = "ES" },
            new Country { Id = 2, Name = "Sweden" },
            new Country { Id = 3, Name = "France", IsoCode2 = "FR" } });
        // The cache wraps the inner repository; the line after Delete(2) prints both, showing what
        // the delete did to each.
        var cached = new CachedRepositoryWithTypedId<Country, int>(countries);
        cached.Delete(2);
        Console.WriteLine("cached after Delete(2): {0}; inner count {1}", string.Join(", ", cached.GetAll()), countries.Count);
        // Each country is shown as its upper-cased name, so Contains("A") finds SPAIN and FRANCE,
        // while SWEDEN has no A.
        var names = new AdapterRepositoryWithTypedId<Country, string, int, string>(countries, c => c.Name.ToUpper());
        Console.WriteLine("adapter: " + string.Join(", ", names.Query().Where(n => n.Contains("A"))));

        Console.WriteLine("== Specifications");
        // Saves Sweden under Id 2 again after the Delete(2) that went through the cache.
        countries.Save(new Country { Id = 2, Name = "Sweden" });
        var s = new NamedLike("S");
        // With the operators read as and, or and not: only Spain both starts with S and has a
        // code. All three countries meet one condition or the other, and France alone does not
        // start with S.
        Console.WriteLine("S & iso:  " + string.Join(", ", (s & new HasIso()).SatisfyingElementsFrom(countries.Query())));
        Console.WriteLine("S | iso:  " + string.Join(", ", (s | new HasIso()).SatisfyingElementsFrom(countries.Query())));
        Console.WriteLine("!S:       " + string.Join(", ", countries.Where(!s)));
        Console.WriteLine("Sweden is S: " + s.IsSatisfiedBy(countries.Get(2)));

        Console.WriteLine("== Identity map");
        var map = new IdentityMap();
        map.Add(countries.Get(1));
        // Country 3 was never added to the map, so finding it goes through the fetcher for
        // Country, which must be registered before that call.
        map.Fetchers[typeof(Country)] = id => countries.Get(id);
        Console.WriteLine("Find 1: {0} (held), Find 3: {1} (fetched)", map.Find<Country>(1), map.Find<Country>(3));

        Console.WriteLine("== Commands and domain events");
        // The locator and the callback are both in place before RenameHandler raises
        // CountryRenamed below.
        ServiceLocator.SetLocatorProvider(() => new Locator());
        DomainEvents.Register<CountryRenamed>(e => Console.WriteLine("  callback: now " + e.Country.Name));
        var priority = (CommandHandlerPriorityAttribute)Attribute.GetCustomAttribute(typeof(RenameHandler), typeof(CommandHandlerPriorityAttribute));
        Console.WriteLine("RenameHandler priority " + priority.Priority);
        Console.WriteLine("result: " + new RenameHandler().Handle(new Rename { Country = countries.Get(3), Name = "Francia" }));
        // Removes the callback registered above, so later events no longer reach it.
        DomainEvents.ClearCallbacks();

        Console.WriteLine("== Invoice");
        // The two lines add up to a base of 150 and a tax of 31.5.
        var invoice = new Invoice<string, string, string> { InvoiceNumber = "2024-001" };
        invoice.Lines.Add(new InvoiceLine<string> { Concept = "Hosting", TaxBase = 100m, Tax = 21m });
        invoice.Lines.Add(new InvoiceLine<string> { Concept = "Domain", TaxBase = 50m, Tax = 10.5m });
        Console.WriteLine("{0}: base {1}, tax {2}, total {3}", invoice, invoice.TaxBase, invoice.Tax, invoice.Total);

        Console.WriteLine("== JsonNetResult");
        var modelState = new ModelStateDictionary();
        // The two field errors make the first result the error response for this model state.
        modelState.AddModelError("Name", "Name is required");
        modelState.AddModelError("Age", "Age must be 18 or more");
        Console.WriteLine(Execute(new JsonNetResult(new Response(modelState))));
        // The second result carries code 0 and an anonymous object, written with indentation.
        Console.WriteLine(Execute(new JsonNetResult(new Response(0, new { id = 7, name = "Spain" }), Formatting: Formatting.Indented)));
    }

    static string Execute(ActionResult result) {
        var writer = new StringWriter();
        // The response writes into writer, so whatever ExecuteResult outputs can be returned as
        // text.
        var http = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(writer));
        var context = new ControllerContext(new HttpContextWrapper(http), new RouteData(), new EmptyController());
        result.ExecuteResult(context);
        return http.Response.ContentType + ": " + writer;
    }

    /// <summary>
    /// Controller is abstract, so ControllerContext needs a subclass, even one with no actions.
    /// </summary>
    class EmptyController : Controller { }
}
