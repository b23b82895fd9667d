/*
 * Wraps an action's outcome in a uniform envelope of a numeric code, an optional result and
 * optional errors. Json.NET, XmlSerializer and data-contract serialization all name these code,
 * result and errors. Constructors fix the values and the setters are protected, so only subclasses
 * can change them afterwards. A null result or null errors is left out of JSON and data-contract
 * output.
 */
using System.Linq;
using System.Web.Mvc;
using System.Xml.Serialization;

using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Agile.Web.Mvc {
    [XmlRoot("response")]
    public class Response {
        int code;
        object errors;
        object result;

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Response()
            : this(0) {
        }

        /// <summary>
        /// 使用指定的 ModelStateDictionary 对象生成相应的 Response 对象。
        /// </summary>
        public Response(ModelStateDictionary modelState) {
            // Flattens every field's error list into one sequence. For a valid model state it is
            // empty, and the object keeps code 0 with null result and errors.
            var modelErrors = modelState.Select(x => x.Value).SelectMany(x => x.Errors);
            if (modelErrors.Any()) {
                this.Code = -1;
                // Errors becomes a sequence of message strings. For example, two failed fields
                // with one error each give two messages and code -1.
                this.Errors = modelErrors.Select(x => x.ErrorMessage);
            }
        }

        /// <summary>
        /// 初始化 Response 对象。
        /// </summary>
        public Response(int code)
            : this(code, null, null) {
        }
        public Response(int code, object result, object errors) {
            Code = code;
            Result = result;
            Errors = errors;
        }
        /// <summary>
        /// Leaves errors null, so it is omitted from JSON output.
        /// </summary>
        public Response(int code, object result) {
            Code = code;
            Result = result;
        }

        [JsonProperty("code")]
        [XmlElement("code")]
        [DataMember(Name = "code")]
        public int Code {
            get { return code; }
            protected set { code = value; }
        }

        [JsonProperty(PropertyName = "errors", NullValueHandling = NullValueHandling.Ignore)]
        [XmlElement("errors")]
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public object Errors {
            get { return errors; }
            protected set { errors = value; }
        }

        [JsonProperty(PropertyName = "result", NullValueHandling = NullValueHandling.Ignore)]
        [XmlElement("result")]
        [DataMember(Name = "result", EmitDefaultValue = false)]
        public object Result {
            get { return result; }
            protected set { result = value; }
        }
    }
}
