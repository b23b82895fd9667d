/*
 * Serializes an MVC action's return value to the HTTP response with Json.NET instead of the
 * framework serializer. The constructor captures the payload and the output options. When MVC runs
 * the result, ExecuteResult applies them: it sets the content type, overrides the encoding only
 * when one was given, and streams Data as JSON straight into the response writer.
 */
using System;
using System.Text;
using System.Web.Mvc;

using Newtonsoft.Json;

namespace Agile.Web.Mvc {
    public class JsonNetResult : ActionResult {
        #region Properties
        public Encoding ContentEncoding { get; protected set; }

        public string ContentType { get; protected set; }

        public object Data { get; protected set; }

        public Formatting Formatting { get; protected set; }

        public JsonSerializerSettings SerializerSettings { get; protected set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameters share the property names, so the assignments need this. to reach the
        /// properties. A null settings argument becomes default settings, so a constructed result
        /// always carries settings.
        /// </summary>
        public JsonNetResult(
            object Data = null,
            string ContentType = "application/json",
            Encoding ContentEncoding = null,
            Formatting Formatting = Formatting.None,
            JsonSerializerSettings SerializerSettings = null
        ) {
            this.Data = Data;
            this.ContentType = ContentType;
            this.ContentEncoding = ContentEncoding;
            this.Formatting = Formatting;
            this.SerializerSettings = SerializerSettings ?? new JsonSerializerSettings();
        }
        #endregion

        #region Methods
        public override void ExecuteResult(ControllerContext context) {
            if (context == null) throw new ArgumentNullException("context");

            var response = context.HttpContext.Response;
            response.ContentType = ContentType;
            if (ContentEncoding != null) response.ContentEncoding = ContentEncoding;

            // With null Data nothing is written, leaving an empty body that still carries the
            // content type.
            if (Data != null) {
                // Indentation comes from the Formatting property set on the writer, not from
                // SerializerSettings.
                var writer = new JsonTextWriter(response.Output) { Formatting = Formatting };
                var serializer = JsonSerializer.Create(SerializerSettings);
                serializer.Serialize(writer, Data);

                // Flush pushes any buffered JSON into response.Output before the method returns.
                writer.Flush();
            }
        }
        #endregion
    }
}
