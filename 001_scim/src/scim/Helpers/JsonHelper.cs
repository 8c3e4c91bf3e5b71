using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SCIM.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// Copy of the token without null values and without empty objects and arrays (at any depth).
        /// </summary>
        public static JToken RemoveEmptyChildren(JToken token)
        {
            if (token.Type == JTokenType.Object)
            {
                var copy = new JObject();
                foreach (var property in token.Children<JProperty>())
                {
                    var child = RemoveEmptyChildren(property.Value);
                    if (!IsEmpty(child))
                        copy.Add(property.Name, child);
                }
                return copy;
            }
            if (token.Type == JTokenType.Array)
            {
                var copy = new JArray();
                foreach (var item in token.Children())
                {
                    var child = RemoveEmptyChildren(item);
                    if (!IsEmpty(child))
                        copy.Add(child);
                }
                return copy;
            }
            return token;
        }

        /// <summary>
        /// Copy of the token keeping only the properties named in <paramref name="attributes"/>
        /// (lower case, compared case-insensitively; a kept property keeps its whole value); objects and
        /// arrays not named are kept with what is kept inside them, empty ones are dropped. A top-level
        /// array (a list of resources) keeps every item.
        /// </summary>
        public static JToken SerializeToMinimalJson(JToken token, List<string> attributes)
        {
            var names = new HashSet<string>(attributes.Select(a => a.ToLowerInvariant()));
            if (token.Type == JTokenType.Array)
                return new JArray(token.Children().Select(item => Minimal(item, names)));
            return Minimal(token, names);
        }

        private static JToken Minimal(JToken token, HashSet<string> names)
        {
            if (token.Type == JTokenType.Object)
            {
                var copy = new JObject();
                foreach (var property in token.Children<JProperty>())
                {
                    if (names.Contains(property.Name.ToLowerInvariant()))
                    {
                        copy.Add(property.Name, property.Value.DeepClone());
                    }
                    else if (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                    {
                        var child = Minimal(property.Value, names);
                        if (child.HasValues)
                            copy.Add(property.Name, child);
                    }
                }
                return copy;
            }
            if (token.Type == JTokenType.Array)
            {
                var copy = new JArray();
                foreach (var item in token.Children())
                {
                    var child = item.Type == JTokenType.Object || item.Type == JTokenType.Array ? Minimal(item, names) : item.DeepClone();
                    if (child.Type != JTokenType.Object && child.Type != JTokenType.Array || child.HasValues)
                        copy.Add(child);
                }
                return copy;
            }
            return token.DeepClone();
        }

        private static bool IsEmpty(JToken token)
        {
            return token.Type == JTokenType.Null || token.Type == JTokenType.Undefined
                || ((token.Type == JTokenType.Object || token.Type == JTokenType.Array) && !token.HasValues);
        }
    }
}
