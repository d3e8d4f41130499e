// Stand-in for Xero's identity and Accounting API servers, which can't be reached from here.
// This file reads the `where` and `order` query parameters of the Accounting API's list calls.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XeroStandIn;

/// <summary>
/// Filters such as <c>Name=="Jane \"JD\" Doe" AND Status!="DELETED"</c>: terms <c>Field==value</c> or
/// <c>Field!=value</c> joined by AND or &amp;&amp;; a value is a quoted string (with \" and \\ escapes),
/// true, false, null or a number. Field names (dotted for nested objects) match case-insensitively, values exactly.
/// </summary>
public sealed class WhereFilter
{
    private sealed record Term(string Field, bool Equal, string? Value, bool IsNumber);

    private readonly List<Term> _terms = [];

    private WhereFilter()
    {
    }

    /// <summary>Parses a filter; null with an error message when it can't be read. An empty filter matches everything.</summary>
    public static WhereFilter? Parse(string? text, out string? error)
    {
        error = null;
        var filter = new WhereFilter();
        var position = 0;
        text ??= "";
        SkipSpaces(text, ref position);
        while (position < text.Length)
        {
            var field = Regex.Match(text[position..], @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*");
            if (!field.Success)
                return Fail(out error, $"a field name was expected at position {position}");
            position += field.Length;
            SkipSpaces(text, ref position);
            var op = position + 2 <= text.Length ? text.Substring(position, 2) : "";
            // Only == and != are read, so a term with >, >=, < or <= fails here with an error,
            // while Xero's where clause accepts those comparisons.
            if (op != "==" && op != "!=")
                return Fail(out error, $"== or != was expected at position {position}");
            position += 2;
            SkipSpaces(text, ref position);

            string? value;
            var isNumber = false;
            if (position < text.Length && text[position] == '"')
            {
                var builder = new StringBuilder();
                position++;
                while (true)
                {
                    if (position >= text.Length)
                        return Fail(out error, "a string value is not closed");
                    var c = text[position++];
                    if (c == '"')
                        break;
                    if (c == '\\')
                    {
                        if (position >= text.Length || (text[position] != '"' && text[position] != '\\'))
                            return Fail(out error, $"only \\\" and \\\\ may be escaped (position {position - 1})");
                        c = text[position++];
                    }
                    builder.Append(c);
                }
                value = builder.ToString();
            }
            else
            {
                var literal = Regex.Match(text[position..], @"^[A-Za-z0-9.\-]+");
                if (!literal.Success)
                    return Fail(out error, $"a value was expected at position {position}");
                position += literal.Length;
                value = literal.Value.ToLowerInvariant();
                isNumber = decimal.TryParse(literal.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
                // Any unquoted value other than a number, true, false or null is refused. Values
                // written as Guid("...") or DateTime(...), which Xero's where clause accepts,
                // therefore give an error in this stub.
                if (!isNumber && value is not ("true" or "false" or "null"))
                    return Fail(out error, $"'{literal.Value}' is not a value; quote strings");
                if (value == "null")
                    value = null;
            }
            filter._terms.Add(new Term(field.Value, op == "==", value, isNumber));

            SkipSpaces(text, ref position);
            if (position >= text.Length)
                break;
            if (text[position..].StartsWith("&&"))
                position += 2;
            else if (Regex.IsMatch(text[position..], @"^AND\b", RegexOptions.IgnoreCase))
                position += 3;
            else
                return Fail(out error, $"AND or && was expected at position {position}");
            SkipSpaces(text, ref position);
            if (position >= text.Length)
                return Fail(out error, "a term was expected after AND");
        }
        return filter;
    }

    public bool Matches(JsonObject element) => _terms.All(term => Same(Lookup(element, term.Field), term) == term.Equal);

    private static bool Same(JsonNode? node, Term term)
    {
        if (node is not JsonValue value)
            return term.Value == null && node == null;
        return value.GetValueKind() switch
        {
            JsonValueKind.String => term.Value == value.GetValue<string>(),
            JsonValueKind.True => term.Value == "true",
            JsonValueKind.False => term.Value == "false",
            JsonValueKind.Number => term.Value != null && decimal.TryParse(term.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) && number == J.Number(value),
            _ => term.Value == null
        };
    }

    private static JsonNode? Lookup(JsonObject element, string path)
    {
        JsonNode? node = element;
        foreach (var name in path.Split('.'))
            node = J.Get(node as JsonObject, name);
        return node;
    }

    /// <summary>Sorts by <c>Field [ASC|DESC]</c>; false with an error message when the order can't be read.</summary>
    public static bool TryOrder(List<JsonObject> elements, string? order, out List<JsonObject> sorted, out string? error)
    {
        sorted = elements;
        error = null;
        if (string.IsNullOrWhiteSpace(order))
            return true;
        var match = Regex.Match(order.Trim(), @"^([A-Za-z_][A-Za-z0-9_.]*)(\s+(ASC|DESC))?$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            error = $"The order '{order}' can't be read; use a field name followed by ASC or DESC.";
            return false;
        }
        var field = match.Groups[1].Value;
        var keyed = elements.Select(element => (element, key: SortKey(Lookup(element, field))));
        var comparer = Comparer<(int rank, decimal number, string text)>.Create((a, b) =>
            a.rank != b.rank ? a.rank.CompareTo(b.rank) : a.number != b.number ? a.number.CompareTo(b.number) : StringComparer.OrdinalIgnoreCase.Compare(a.text, b.text));
        sorted = (match.Groups[3].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase)
            ? keyed.OrderByDescending(pair => pair.key, comparer)
            : keyed.OrderBy(pair => pair.key, comparer)).Select(pair => pair.element).ToList();
        return true;
    }

    /// <summary>Nulls first, then numbers and dates (Xero's /Date(ms)/ strings compare by their moment), then text.</summary>
    private static (int rank, decimal number, string text) SortKey(JsonNode? node)
    {
        if (node is not JsonValue value)
            return (0, 0, "");
        switch (value.GetValueKind())
        {
            case JsonValueKind.Number:
                return (1, J.Number(value), "");
            case JsonValueKind.True or JsonValueKind.False:
                return (1, value.GetValueKind() == JsonValueKind.True ? 1 : 0, "");
            case JsonValueKind.String:
                var text = value.GetValue<string>();
                var date = Regex.Match(text, @"^/Date\((-?\d+)");
                return date.Success ? (1, decimal.Parse(date.Groups[1].Value, CultureInfo.InvariantCulture), "") : (2, 0, text);
            default:
                return (0, 0, "");
        }
    }

    private static void SkipSpaces(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
            position++;
    }

    private static WhereFilter? Fail(out string? error, string message)
    {
        error = $"The where clause can't be read: {message}.";
        return null;
    }
}
