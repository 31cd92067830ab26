// Stand-in for System.Web.Extensions' JavaScriptSerializer, which .NET 10 does not ship: Deserialize hands on to System.Text.Json.
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    public class JavaScriptSerializer
    {
        /// <summary>
        /// Matches property names case-sensitively, unlike JavaScriptSerializer.
        /// </summary>
        public T Deserialize<T>(string input) => JsonSerializer.Deserialize<T>(input);
    }
}
