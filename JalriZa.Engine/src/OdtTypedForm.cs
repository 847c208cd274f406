/*
 * Freezes ODF typed form controls (date, time, formatted-text) into read-only snapshots and
 * rewrites edited ones as plain text fields. Clock and Order map bounds and current values to
 * comparable doubles according to the element's kind. Freeze checks the current value lies within
 * min and max, then pins both bounds to it, or drops them when there is none. ConvertEditedValue
 * renames a supported control to form:text when given its current-value attribute.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static JalriZa.Engine.OdtFormText;

namespace JalriZa.Engine;

internal static class OdtTypedForm
{
    private static readonly XNamespace Form = OdtFormText.Form;

    internal static bool Supports(string local) => local is "date" or "time" or "formatted-text";

    internal static (string Text, double Value) Clock(string text)
    {
        // Accepts only an hour/minute/second subset of an ISO 8601 duration, two digits per part
        // and up to nine fractional digits. Example: PT1H2M3.500S gives fraction 500 trimmed to 5,
        // so text 01:02:03.5 and value 3723.5.
        var match = Regex.Match(text, @"\APT(?:([0-9]{1,2})H)?(?:([0-9]{1,2})M)?(?:([0-9]{1,2})(?:\.([0-9]{1,9}))?S)?\z");
        int Part(int index) => match.Groups[index].Success
            ? int.Parse(match.Groups[index].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // Every group is optional, so the bare PT would otherwise pass as midnight.
        if (!match.Success || text == "PT") throw Invalid();
        int hour = Part(1), minute = Part(2), second = Part(3);
        if (hour >= 24 || minute >= 60 || second >= 60) throw Invalid();
        var fraction = match.Groups[4].Value.TrimEnd('0');
        var suffix = fraction.Length == 0 ? "" : "." + fraction;
        return (FormattableString.Invariant($"{hour:00}:{minute:00}:{second:00}{suffix}"),
            hour * 3600 + minute * 60 + second + double.Parse("0" + suffix, System.Globalization.CultureInfo.InvariantCulture));
    }

    private static double Order(string text, string kind)
    {
        if (kind == "time") return Clock(text).Value;
        if (kind == "date")
        {
            if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date)) throw Invalid();
            // DayNumber counts days from 0001-01-01, so later dates order higher.
            return date.DayNumber;
        }
        // Any other kind, such as formatted-text, is numeric; the regex runs first so inputs
        // double.TryParse would also take, like surrounding whitespace, NaN or Infinity, are
        // refused.
        if (text.Length > 128 || !Regex.IsMatch(text,
            @"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z") ||
            !double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw Invalid();
        return value;
    }

    internal static void Freeze(XElement node)
    {
        var kind = node.Name.LocalName;
        var current = (string?)node.Attribute(Form + "current-value");
        // A control bound to a cell or data field but lacking a current value has no snapshot to
        // freeze.
        if (current is null && (node.Attribute(Form + "linked-cell") is not null ||
                                node.Attribute(Form + "data-field") is not null))
            throw Invalid();
        var minimum = node.Attribute(Form + "min-value")?.Value;
        var maximum = node.Attribute(Form + "max-value")?.Value;
        var lower = minimum is null ? double.NegativeInfinity : Order(minimum, kind);
        var upper = maximum is null ? double.PositiveInfinity : Order(maximum, kind);
        if (lower > upper) throw Invalid();

        // A numeric form:value is the editor's formatting source; after a text
        // snapshot is frozen it must not remain as contradictory machine state.
        node.Attribute(Form + "value")?.Remove();
        // An empty current-value is handled like a missing one, so all three value attributes are
        // removed.
        if (!string.IsNullOrEmpty(current))
        {
            var order = Order(current, kind);
            if (order < lower || order > upper) throw Invalid();
            // Equal bounds leave the current value as the only valid one.
            node.SetAttributeValue(Form + "min-value", current);
            node.SetAttributeValue(Form + "max-value", current);
        }
        else foreach (var name in new[] { "current-value", "min-value", "max-value" })
            node.Attribute(Form + name)?.Remove();
        node.SetAttributeValue(Form + "readonly", "true");
    }

    internal static void ConvertEditedValue(XAttribute attribute)
    {
        var owner = attribute.Parent;
        if (attribute.Name != Form + "current-value" || owner is not { Name.Namespace: var ns } ||
            ns != Form || !Supports(owner.Name.LocalName)) return;
        // Remaining attributes are kept; only the typed value and bounds are removed.
        owner.Name = Form + "text";
        foreach (var name in new[] { "value", "min-value", "max-value" })
            owner.Attribute(Form + name)?.Remove();
        owner.SetAttributeValue(Form + "control-implementation",
            "com.sun.star.form.component.TextField");
    }
}
