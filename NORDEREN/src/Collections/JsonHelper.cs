/*
 * Turns any object into a JSON string: Json.NET's JsonSerializer, with a DefaultContractResolver,
 * writes through a JsonTextWriter into a StringBuilder, and that text is returned.
 */
namespace NORDEREN.Collections {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System.IO;
    using System.Text;

    public class JsonHelper : DataHelper {
        public static string Serialize(object data) {
            JsonSerializer js = new JsonSerializer {
                ContractResolver = new DefaultContractResolver()
            };
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);

            var jw = new JsonTextWriter(sw);
            js.Serialize(jw, data);

            return sb.ToString();
        }
    }
}
