using System.Collections;
using Newtonsoft.Json.Linq;

namespace PdfSignLib.server.util
{
    /// <summary>
    /// JSON 解析：对象为 Hashtable，数组为 ArrayList，数字为 double，其余为 string/bool/null。
    /// </summary>
    internal class JSON
    {
        /// <summary>
        /// JToken.Parse throws JsonReaderException on malformed text; there is no null fallback.
        /// </summary>
        public static object JsonDecode(string json)
        {
            return ToObject(JToken.Parse(json));
        }

        private static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Hashtable table = new Hashtable();
                    foreach (JProperty p in ((JObject)token).Properties())
                        table[p.Name] = ToObject(p.Value);
                    return table;
                case JTokenType.Array:
                    ArrayList list = new ArrayList();
                    foreach (JToken item in (JArray)token)
                        list.Add(ToObject(item));
                    return list;
                // Integers are widened to double as well, so values above 2^53 lose precision:
                // 9007199254740993 comes back as 9007199254740992.
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                    return null;
                // Newtonsoft turns ISO date strings into Date tokens by default, so the text
                // returned for them may differ from the input.
                default:
                    return token.ToString();
            }
        }
    }
}
