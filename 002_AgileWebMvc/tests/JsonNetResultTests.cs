/*
 * Tests JsonNetResult by executing it against an HttpResponse that writes to a StringWriter, then
 * reading back the body, content type and encoding. It also checks the JSON shape of Response,
 * built either from a ModelStateDictionary or from a code and a result.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;
using NUnit.Framework;

namespace Agile.Web.Mvc.Tests
{
	[TestFixture]
	public class JsonNetResultTests
	{
		StringWriter body;
		HttpResponse response;

		/// <summary>
		/// Each call creates a new writer, response and controller context, so body and response
		/// describe the last result executed.
		/// </summary>
		string Execute(JsonNetResult result)
		{
			body = new StringWriter();
			response = new HttpResponse(body);
			var http = new HttpContext(new HttpRequest("", "http://localhost/", ""), response);
			result.ExecuteResult(new ControllerContext(new HttpContextWrapper(http), new RouteData(), new TestController()));
			return body.ToString();
		}

		class TestController : Controller { }

		[Test]
		public void ExecuteResultWritesDataWithTheGivenContentTypeEncodingAndFormatting()
		{
			var json = Execute(new JsonNetResult(new { id = 7 }, "text/json", Encoding.Unicode, Formatting.Indented));
			// Line endings are normalised, so the indented output compares equal whatever newline
			// the platform writes.
			Assert.AreEqual("{\n  \"id\": 7\n}", json.Replace("\r\n", "\n"));
			Assert.AreEqual("text/json", response.ContentType);
			Assert.AreEqual(Encoding.Unicode, response.ContentEncoding);
		}

		[Test]
		public void NullDataWritesNoBodyButSetsTheContentType()
		{
			// The default content type is application/json, and null data writes nothing.
			Assert.AreEqual("", Execute(new JsonNetResult()));
			Assert.AreEqual("application/json", response.ContentType);
		}

		[Test]
		public void NullContextThrows()
		{
			Assert.Throws<ArgumentNullException>(() => new JsonNetResult(new { id = 7 }).ExecuteResult(null));
		}

		[Test]
		public void ResponseFromModelStateCarriesItsErrorMessages()
		{
			var modelState = new ModelStateDictionary();
			modelState.AddModelError("Name", "Name is required");
			modelState.AddModelError("Age", "Too young");
			modelState.AddModelError("Age", "Not a number");
			// An invalid model state gives code -1 and every error message, in the order added,
			// across all keys.
			Assert.AreEqual("{\"code\":-1,\"errors\":[\"Name is required\",\"Too young\",\"Not a number\"]}",
				Execute(new JsonNetResult(new Response(modelState))));
		}

		[Test]
		public void ValidModelStateGivesCodeZeroAndNullsAreLeftOut()
		{
			var modelState = new ModelStateDictionary();
			modelState.SetModelValue("Name", new ValueProviderResult("Ann", "Ann", null));
			Assert.AreEqual("{\"code\":0}", Execute(new JsonNetResult(new Response(modelState))));
			Assert.AreEqual("{\"code\":2,\"result\":\"done\"}", Execute(new JsonNetResult(new Response(2, "done"))));
		}
	}
}
