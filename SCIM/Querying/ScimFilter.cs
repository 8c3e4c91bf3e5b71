using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SCIM.Helpers;

namespace SCIM.Querying
{
    /// <summary>
    /// Translates a SCIM filter (RFC 7644 3.4.2.2) or a PATCH path (3.5.2) into the condition text the controllers
    /// use: the WHERE clause over their SQLite report tables, and for multi-valued patch paths the same text read
    /// by System.Linq.Dynamic.Core.
    /// Output: lower-case attribute paths ("members[value eq x]" becomes "members.value = x"; a URN schema prefix
    /// is dropped, the enterprise extension's own attributes become "enterpriseuser.attr", "$ref" is "ref"; a path
    /// with an SQL keyword in it, e.g. "group.value", is one quoted name that SQLite finds among the column aliases),
    /// eq/ne/gt/ge/lt/le as = != &gt; &gt;= &lt; &lt;=, co/sw/ew as like "%v%" / "v%" / "%v", pr as
    /// "(a is not null and a != '')", and/or/not/parentheses kept; string values in double quotes (a quote inside
    /// doubled), numbers as they are, true and false as the strings "true" / "false" (the report tables hold booleans
    /// as text, compared without case); a multi-valued attribute without sub-attribute means its value; meta.created
    /// and meta.lastModified compare as the tables' epochcreated / epochlastModified seconds.
    /// </summary>
    public class ScimFilter
    {
        /// <summary>
        /// "=" is listed because Tokenize emits it as its own token. It maps to SQL "=" just like
        /// eq.
        /// </summary>
        private static readonly string[] ComparisonOperators = { "eq", "ne", "co", "sw", "ew", "gt", "ge", "lt", "le", "=" };

        /// <summary>
        /// These are path segments SQLite reads as keywords. Column quotes a path containing any of
        /// them as a whole, so it stays one name.
        /// </summary>
        private static readonly HashSet<string> SqlKeywords = new HashSet<string>((
            "add all alter and as autoincrement between case cast check collate commit constraint create current_date " +
            "current_time current_timestamp default deferrable delete distinct drop else escape except exists foreign " +
            "from group having in index insert intersect into is isnull join limit not nothing notnull null on or order " +
            "primary raise references returning select set table then to transaction union unique update using values " +
            "when where").Split(' '));

        /// <summary>
        /// An optional URN prefix ending in ':', then dot-separated segments, with '$' allowed for
        /// $ref. Quotes, spaces and operators never match, so they can't become part of a column
        /// name.
        /// </summary>
        private static readonly Regex AttributePath = new Regex(
            @"^(urn:[a-z0-9_.:\-]+:)?[a-z_$][a-z0-9_$\-]*(\.[a-z_$][a-z0-9_$\-]*)*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Lower-case names of multi-valued attributes. Without a sub-attribute, each of them is
        /// compared as name.value.
        /// </summary>
        private static readonly HashSet<string> MultiValued = new HashSet<string>
        {
            "emails", "phonenumbers", "ims", "photos", "groups", "roles", "members", "entitlements", "x509certificates"
        };

        /// <summary>
        /// A JSON-style number, e.g. -1.5e3. An unquoted token that doesn't match is quoted as a
        /// string.
        /// </summary>
        private static readonly Regex Number = new Regex(@"^-?\d+(\.\d+)?([eE][+-]?\d+)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Per-call parser state, reset by FormatStringSQLite. One instance parses one filter at a
        /// time.
        /// </summary>
        private List<string> _tokens;
        private int _position;

        /// <summary>
        /// The condition text of a filter or patch path; empty for an empty one. Throws FormatException on a
        /// malformed filter.
        /// </summary>
        public string FormatStringSQLite(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return string.Empty;

            _tokens = Tokenize(filter);
            _position = 0;
            // a bare attribute path (a patch path without filter)
            if (_tokens.Count == 1)
                return Column(Attribute(_tokens[0], null));

            // Tokens left over after a full or-expression, such as a stray ')', throw rather than
            // being dropped.
            string condition = ParseOr(null).Text;
            if (_position < _tokens.Count)
                throw new FormatException($"Unexpected '{_tokens[_position]}' in filter.");
            return condition;
        }

        /// <summary>
        /// The column a sortBy attribute sorts on: the epoch column for meta.created and meta.lastModified.
        /// </summary>
        public string ChangeDateColumn(string sortBy)
        {
            if (string.IsNullOrWhiteSpace(sortBy))
                return sortBy;

            // Examples: meta.lastModified gives meta.epochlastmodified, and group.value gives
            // "group.value" with the quotes.
            string path = Attribute(sortBy.Trim(), null);
            return Column(DateColumn(path) ?? path);
        }

        /// <summary>
        /// The conditions of a translated filter, split at its and / or (outside quoted values).
        /// </summary>
        public async Task<string[]> SplitString(string filter)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(filter))
            {
                var part = new StringBuilder();
                bool quoted = false;
                // A space inside a double-quoted value never splits, so title eq "x and y" stays
                // one part. A doubled quote toggles twice and leaves the state unchanged.
                for (int i = 0; i < filter.Length; i++)
                {
                    if (filter[i] == '"')
                        quoted = !quoted;
                    if (!quoted && filter[i] == ' ')
                    {
                        Match logical = Regex.Match(filter.Substring(i), @"^ (and|or) ", RegexOptions.IgnoreCase);
                        if (logical.Success)
                        {
                            parts.Add(part.ToString().Trim());
                            part.Clear();
                            // This skips the rest of " and " / " or ". The loop's i++ steps past
                            // the final space.
                            i += logical.Length - 1;
                            continue;
                        }
                    }
                    part.Append(filter[i]);
                }
                parts.Add(part.ToString().Trim());
            }
            return await Task.FromResult(parts.Where(p => p.Length > 0).ToArray());
        }

        public async Task<bool> ContainsAll(string value, params string[] parts)
        {
            // False for a null value. With no parts, every non-null value passes.
            return await Task.FromResult(value != null && parts.All(value.Contains));
        }

        public async Task<bool> ContainsAny(string value, params string[] parts)
        {
            return await Task.FromResult(value != null && parts.Any(value.Contains));
        }

        /// <summary>
        /// The value of a translated display condition ("display like \"%jo%\"") as a quoted string without the
        /// like wildcards ("\"jo\""), for display.Contains / StartsWith / EndsWith.
        /// </summary>
        public async Task<string> ReplaceDisplayField(string condition)
        {
            // Everything between the first and last quote is kept, so a doubled quote inside the
            // value stays doubled. Only % at the ends is removed: like "%jo%" gives "jo".
            int start = condition.IndexOf('"');
            int end = condition.LastIndexOf('"');
            if (start < 0 || end <= start)
                throw new FormatException($"No value in '{condition}'.");

            return await Task.FromResult("\"" + condition.Substring(start + 1, end - start - 1).Trim('%') + "\"");
        }

        private struct Condition
        {
            public string Text;
            public bool Grouped; // a valuePath with "or" inside, to be parenthesized next to another condition
        }

        /// <summary>
        /// or binds weaker than and, which binds weaker than not and parentheses. parent is the
        /// valuePath attribute that inner paths are prefixed with. This matches SQL precedence, so
        /// no extra parentheses are needed.
        /// </summary>
        private Condition ParseOr(string parent)
        {
            var operands = new List<Condition> { ParseAnd(parent) };
            while (PeekIs("or"))
            {
                _position++;
                operands.Add(ParseAnd(parent));
            }
            return Join(operands, " or ");
        }

        private Condition ParseAnd(string parent)
        {
            var operands = new List<Condition> { ParseUnary(parent) };
            while (PeekIs("and"))
            {
                _position++;
                operands.Add(ParseUnary(parent));
            }
            return Join(operands, " and ");
        }

        private static Condition Join(List<Condition> operands, string logical)
        {
            if (operands.Count == 1)
                return operands[0];
            // Only valuePath results are parenthesized, because their brackets vanish from the
            // output. members[value eq 1 or value eq 2] and x eq 3 becomes (members.value = 1 or
            // members.value = 2) and x = 3.
            return new Condition { Text = string.Join(logical, operands.Select(o => o.Grouped ? "(" + o.Text + ")" : o.Text)) };
        }

        private Condition ParseUnary(string parent)
        {
            string token = Next();
            if (token == "(")
            {
                string inner = ParseOr(parent).Text;
                Expect(")");
                return new Condition { Text = "(" + inner + ")" };
            }
            // not is an operator only directly before '('. Otherwise the token is read as an
            // attribute path.
            if (token.Equals("not", StringComparison.OrdinalIgnoreCase) && PeekIs("("))
            {
                _position++;
                string inner = ParseOr(parent).Text;
                Expect(")");
                return new Condition { Text = "not (" + inner + ")" };
            }

            string path = Attribute(token, parent);
            if (PeekIs("["))
            {
                _position++;
                // Inner paths are parsed under path, so value inside members[...] becomes
                // members.value.
                Condition inner = ParseOr(path);
                Expect("]");
                // "emails[type eq \"work\"].value": the sub-attribute does not change the condition
                if (_position < _tokens.Count && _tokens[_position].StartsWith("."))
                    _position++;
                return new Condition { Text = inner.Text, Grouped = inner.Text.Contains(" or ") };
            }
            // a multi-valued attribute compared as a whole is compared by its value: emails co "@x" is emails.value co "@x"
            if (MultiValued.Contains(path))
                path += ".value";
            if (PeekIs("pr"))
            {
                _position++;
                return new Condition { Text = $"({Column(path)} is not null and {Column(path)} != '')" };
            }

            string op = Next().ToLowerInvariant();
            if (!ComparisonOperators.Contains(op))
                throw new FormatException($"Unknown operator '{op}' in filter.");
            string value = Next();
            // A bracket or '=' where a value belongs is an error, not a comparison with that
            // character.
            if ("()[]=".Contains(value))
                throw new FormatException($"Value expected after '{op}' in filter.");
            return new Condition { Text = Comparison(path, op, value) };
        }

        private static string Comparison(string path, string op, string valueToken)
        {
            bool isString = valueToken.StartsWith("\"");
            // A quoted token is a JSON string, so escapes such as \" are decoded here.
            string text = isString ? JsonConvert.DeserializeObject<string>(valueToken) : valueToken;
            string lower = text.ToLowerInvariant();

            // Only an unquoted null with eq, = or ne becomes IS NULL / IS NOT NULL. "null" in
            // quotes is the string.
            if (!isString && lower == "null" && (op == "eq" || op == "=" || op == "ne"))
                return Column(path) + (op == "ne" ? " is not null" : " is null");

            switch (op)
            {
                // co, sw and ew always compare as strings, even for an unquoted number: title co 5
                // gives title like "%5%".
                case "co": return $"{Column(path)} like {Quote("%" + text + "%")}";
                case "sw": return $"{Column(path)} like {Quote(text + "%")}";
                case "ew": return $"{Column(path)} like {Quote("%" + text)}";
            }

            string sqlOperator = op switch { "ne" => "!=", "gt" => ">", "ge" => ">=", "lt" => "<", "le" => "<=", _ => "=" };
            string dateColumn = DateColumn(path);
            if (dateColumn != null && isString)
            {
                // A date without an offset is read as UTC. An unparsable date throws
                // FormatException, like any malformed filter. An unquoted value skips this branch
                // and compares meta.created itself.
                DateTime date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return $"{Column(dateColumn)} {sqlOperator} {DateTimeUtils.ConvertDateTimetoUTCSecond(date)}";
            }

            // Booleans and null are checked before Number. An unquoted word that fits none of them
            // is quoted, so active eq True gives active = "true".
            string value = isString ? Quote(text)
                : lower == "true" || lower == "false" ? Quote(lower)
                : lower == "null" ? lower
                : Number.IsMatch(text) ? text
                : Quote(text);
            return $"{Column(path)} {sqlOperator} {value}";
        }

        /// <summary>
        /// The lower-case attribute path of a filter attribute, under <paramref name="parent"/> inside a valuePath.
        /// </summary>
        private static string Attribute(string token, string parent)
        {
            if (!AttributePath.IsMatch(token))
                throw new FormatException($"'{token}' is not an attribute path.");

            string path = token.ToLowerInvariant();
            // The attribute follows the last ':', since the URN itself contains dots and colons.
            // Only a top-level enterprise attribute gets the enterpriseuser prefix; manager.value
            // keeps its plain path.
            int schemaEnd = path.LastIndexOf(':');
            if (schemaEnd >= 0)
            {
                string schema = path.Substring(0, schemaEnd);
                path = path.Substring(schemaEnd + 1);
                if (schema == ScimConstants.SCHEMAS.EnterpriseUser.ToLowerInvariant() && !path.Contains('.'))
                    path = "enterpriseuser." + path;
            }
            path = string.Join(".", path.Split('.').Select(segment => segment == "$ref" ? "ref" : segment));
            // Inside emails[...], type becomes emails.type.
            return parent == null ? path : parent + "." + path;
        }

        private static string DateColumn(string path)
        {
            return path == "meta.created" ? "meta.epochcreated" : path == "meta.lastmodified" ? "meta.epochlastmodified" : null;
        }

        private static string Column(string path)
        {
            // The SQL double quotes make the whole dotted path one identifier, matching a column
            // alias.
            return path.Split('.').Any(SqlKeywords.Contains) ? "\"" + path + "\"" : path;
        }

        private static string Quote(string value)
        {
            // Doubling is how a quote is written inside a double-quoted SQLite token: a"b becomes
            // "a""b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static List<string> Tokenize(string filter)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < filter.Length)
            {
                char c = filter[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')' || c == '[' || c == ']' || c == '=')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '"')
                {
                    // A backslash skips the next character, so \" doesn't end the string. The
                    // token keeps its quotes and escapes for JSON decoding in Comparison.
                    int start = i++;
                    while (i < filter.Length && filter[i] != '"')
                        i += filter[i] == '\\' ? 2 : 1;
                    if (i >= filter.Length)
                        throw new FormatException("Unterminated string in filter.");
                    tokens.Add(filter.Substring(start, ++i - start));
                }
                else
                {
                    int start = i;
                    // A word ends at whitespace or at any of ( ) [ ] = ", so userName="x" splits
                    // into userName, = and "x".
                    while (i < filter.Length && !char.IsWhiteSpace(filter[i]) && "()[]=\"".IndexOf(filter[i]) < 0)
                        i++;
                    tokens.Add(filter.Substring(start, i - start));
                }
            }
            return tokens;
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
                throw new FormatException("Incomplete filter.");
            return _tokens[_position++];
        }

        private bool PeekIs(string token)
        {
            return _position < _tokens.Count && _tokens[_position].Equals(token, StringComparison.OrdinalIgnoreCase);
        }

        private void Expect(string token)
        {
            if (!PeekIs(token))
                throw new FormatException($"'{token}' expected in filter.");
            _position++;
        }
    }
}
