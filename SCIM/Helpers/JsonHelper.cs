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
        public static JToken RemoveEmptyChildren(this JToken token)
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
        /// Copy of the token keeping only the properties named in <paramref name="attributes"/> by their name or
        /// by their path without array indexes, e.g. "emails.value" (lower case, compared case-insensitively; a kept
        /// property keeps its whole value); objects and arrays not named are kept with what is kept inside them.
        /// Null and empty values and empty objects and arrays are dropped. A top-level array (a list of resources)
        /// keeps every item.
        /// </summary>
        public static JToken SerializeToMinimalJson(this JToken token, List<string> attributes)
        {
            var names = new HashSet<string>(attributes.Select(a => a.ToLowerInvariant()));
            if (token.Type == JTokenType.Array)
                return new JArray(token.Children().Select(item => Minimal(item, names, "", false)));
            return Minimal(token, names, "", false);
        }

        private static JToken Minimal(JToken token, HashSet<string> names, string path, bool keepAll)
        {
            if (token.Type == JTokenType.Object)
            {
                var copy = new JObject();
                foreach (var property in token.Children<JProperty>())
                {
                    string propertyPath = (path.Length == 0 ? "" : path + ".") + property.Name.ToLowerInvariant();
                    bool named = keepAll || names.Contains(property.Name.ToLowerInvariant()) || names.Contains(propertyPath);
                    if (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                    {
                        var child = Minimal(property.Value, names, propertyPath, named);
                        if (child.HasValues)
                            copy.Add(property.Name, child);
                    }
                    else if (named && !IsEmpty(property.Value) && !(property.Value.Type == JTokenType.String && (string)property.Value == ""))
                    {
                        copy.Add(property.Name, property.Value.DeepClone());
                    }
                }
                return copy;
            }
            if (token.Type == JTokenType.Array)
            {
                var copy = new JArray();
                foreach (var item in token.Children())
                {
                    if (item.Type != JTokenType.Object && item.Type != JTokenType.Array && (!keepAll || IsEmpty(item)))
                        continue;
                    var child = item.Type == JTokenType.Object || item.Type == JTokenType.Array ? Minimal(item, names, path, keepAll) : item.DeepClone();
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
