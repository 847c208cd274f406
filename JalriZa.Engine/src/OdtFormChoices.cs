/*
 * Holds the per-element rules for ODF form controls: which form attributes each element may keep,
 * how boolean, enumerated and numeric values must be spelled, and how buttons and choice controls
 * are rewritten. OdtFormText.Freeze calls ValidateValues on each form element while checking
 * structure. It calls ValidateRelationships once, after all control ids are collected. Normalize
 * and Keys are used while it rewrites elements in reverse order. Rule failures throw the exception
 * built by OdtFormText.Invalid.
 */
namespace JalriZa.Engine;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

public static class OdtFormChoices
{
    /// <summary>
    /// Every attribute lookup here combines one of these two namespaces with a local name.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace Form = "urn:oasis:names:tc:opendocument:xmlns:form:1.0", Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    /// <summary>
    /// Non-text controls. OdtFormText.Controls adds the text controls to this set, and Keys uses
    /// membership here to choose a per-control attribute list.
    /// </summary>
    public static readonly HashSet<string> Controls = new() { "fixed-text", "frame", "listbox", "checkbox", "radio", "button", "password", "date", "time", "formatted-text" };
    /// <summary>
    /// Maps an element local name to a service suffix. OdtFormText appends it to
    /// "com.sun.star.form.component." for control-implementation and to
    /// "com.sun.star.form.control." for DefaultControl checks.
    /// </summary>
    public static readonly Dictionary<string, string> Services = new() { ["form"] = "Form", ["text"] = "TextField", ["textarea"] = "TextField", ["combobox"] = "ComboBox", ["fixed-text"] = "FixedText", ["frame"] = "GroupBox", ["listbox"] = "ListBox", ["checkbox"] = "CheckBox", ["radio"] = "RadioButton", ["button"] = "CommandButton", ["file"] = "FileControl", ["password"] = "TextField", ["date"] = "DateField", ["time"] = "TimeField", ["formatted-text"] = "NumericField" };

    /// <summary>
    /// Returns a fresh allow-list of form attribute names an element may keep. Each name in
    /// Controls gets five common keys plus its own extras. Any other name, such as text, textarea
    /// or combobox, falls through to OdtFormText.AllowedAttributes without label. For example,
    /// "password" yields name, id, title, disabled, printable, readonly, tab-index, tab-stop, value
    /// and echo-char.
    /// </summary>
    public static HashSet<string> Keys(string local) => local switch
    {
        "form" => ["name", "id"],
        "item" => ["label"],
        "option" => ["label", "current-selected", "selected"],
        "file" => new HashSet<string>(["name", "id", "title", "disabled", "printable", "readonly", "tab-index", "tab-stop", "current-value", "value"]),
        _ => !Controls.Contains(local) ? new HashSet<string>(OdtFormText.AllowedAttributes.Where(key => key != "label")) :
            new HashSet<string>(new[] { "name", "id", "title", "disabled", "printable" }
                .Concat(local switch
                {
                    "date" or "time" or "formatted-text" => new[] { "current-value", "min-value", "max-value", "readonly", "tab-index", "tab-stop" },
                    "fixed-text" => new[] { "label", "for", "multi-line" },
                    "frame" => new[] { "label", "for" },
                    "button" => new[] { "button-type", "label", "default-button", "focus-on-click", "toggle", "image-align", "image-position", "tab-index", "tab-stop" },
                    "password" => new[] { "readonly", "tab-index", "tab-stop", "value", "echo-char" },
                    "listbox" => new[] { "multiple", "dropdown", "size", "tab-index", "tab-stop" },
                    "checkbox" => new[] { "label", "current-state", "state", "is-tristate", "image-align", "image-position", "visual-effect", "tab-index", "tab-stop" },
                    "radio" => new[] { "label", "current-selected", "selected", "image-align", "image-position", "visual-effect", "tab-index", "tab-stop" },
                    _ => System.Array.Empty<string>()
                }))
    };

    /// <summary>
    /// A missing attribute counts as false, "true" and "1" as true, and "false" and "0" as false.
    /// Any other text, including "TRUE" or " true", throws.
    /// </summary>
    public static bool Boolean(XElement node, string key)
    {
        var value = (string?)node.Attribute(Form + key);
        if (value is null) return false;
        if (value is not ("true" or "false" or "1" or "0")) throw OdtFormText.Invalid();
        return value is "true" or "1";
    }

    public static void ValidateValues(XElement node)
    {
        // Each listed key, when present, must hold one of the four boolean spellings. The returned
        // value is discarded because this loop only validates.
        foreach (var key in new[] { "disabled", "printable", "readonly", "tab-stop", "dropdown", "auto-complete", "multiple", "multi-line", "is-tristate", "current-selected", "selected", "default-button", "focus-on-click", "toggle", "repeat" })
            Boolean(node, key);
        // Enumerated attributes are matched exactly and case-sensitively against their allowed
        // words.
        foreach (var (key, allowed) in new[] { ("image-align", new[] { "start", "center", "end" }), ("image-position", new[] { "start", "center", "end", "top", "bottom" }), ("visual-effect", new[] { "flat", "3d" }), ("current-state", new[] { "checked", "unchecked", "unknown" }), ("state", new[] { "checked", "unchecked", "unknown" }) })
        {
            var attr = node.Attribute(Form + key);
            if (attr is not null && !allowed.Contains(attr.Value)) throw OdtFormText.Invalid();
        }
        foreach (var key in new[] { "size", "tab-index" })
            if (node.Attribute(Form + key) is { } attr)
            {
                // After trimming and one optional leading plus, only digits that fit in a long
                // pass. For example " +12 " passes, while "-1", "", "1.5" and a 20-digit number
                // throw.
                var value = attr.Value.Trim();
                var digits = value.StartsWith('+') ? value[1..] : value;
                if (digits.Length == 0 || digits.Any(c => c is < '0' or > '9') || !long.TryParse(digits, out _)) throw OdtFormText.Invalid();
            }
    }

    public static void Normalize(XElement node)
    {
        var local = node.Name.LocalName;
        // Freeze calls Normalize before it strips data-field and linked-cell, so this test still
        // sees them.
        var linked = node.Attribute(Form + "data-field") is not null || node.Attribute(Form + "linked-cell") is not null;
        if (local == "button")
        {
            // A missing button-type means push. Submit, reset and url are also accepted, but every
            // button ends up as push with its value, repeat, submission and target-frame data
            // removed.
            var type = (string?)node.Attribute(Form + "button-type") ?? "push";
            if (type is not ("push" or "submit" or "reset" or "url")) throw OdtFormText.Invalid();
            foreach (var key in new[] { "value", "repeat", "delay-for-repeat", "xforms-submission" }) node.Attribute(Form + key)?.Remove();
            node.Attribute(Office + "target-frame")?.Remove();
            node.SetAttributeValue(Form + "button-type", "push");
        }
        if (local is "radio" or "option")
        {
            // A linked radio or option must carry an explicit current-selected.
            if (linked && node.Attribute(Form + "current-selected") is null) throw OdtFormText.Invalid();
            var selected = Boolean(node, "current-selected");
            // Current and default selection are both written from current-selected. For example,
            // current-selected="1" sets both attributes to "true".
            node.SetAttributeValue(Form + "current-selected", selected ? "true" : "false");
            node.SetAttributeValue(Form + "selected", selected ? "true" : "false");
        }
        else if (local is "checkbox")
        {
            // A linked checkbox needs current-state. Without one, an unlinked checkbox becomes
            // unchecked, and "unknown" is accepted only when is-tristate is true.
            if (linked && node.Attribute(Form + "current-state") is null) throw OdtFormText.Invalid();
            var current = (string?)node.Attribute(Form + "current-state") ?? "unchecked";
            if (current is not ("checked" or "unchecked" or "unknown") || current == "unknown" && !Boolean(node, "is-tristate")) throw OdtFormText.Invalid();
            node.SetAttributeValue(Form + "current-state", current);
            node.SetAttributeValue(Form + "state", current);
        }
        if (local is "checkbox" or "radio" or "option") node.Attribute(Form + "value")?.Remove();
        if (local != "listbox") return;
        var options = node.Elements(Form + "option").ToArray();
        // && binds tighter than ||, so this throws in two cases. The first is a listbox that is
        // linked, or has a non-empty list-source or source-cell-range, yet has no options. The
        // second is more than one option with current-selected true while multiple is not true.
        if ((linked || new[] { "list-source", "source-cell-range" }.Any(key => !string.IsNullOrEmpty((string?)node.Attribute(Form + key)))) && options.Length == 0 || options.Count(n => Boolean(n, "current-selected")) > 1 && !Boolean(node, "multiple")) throw OdtFormText.Invalid();
        node.Attribute(Form + "bound-column")?.Remove();
    }

    public static void ValidateRelationships(XElement[] forms, HashSet<string> ids)
    {
        var radios = new Dictionary<XElement, HashSet<string>>();
        foreach (var node in forms)
        {
            if (node.Attribute(Form + "for") is { } target)
            {
                // form:for is a comma-separated list. Each trimmed entry must be a collected
                // control id and none may repeat, so "a, a" throws even when a exists.
                var refs = target.Value.Split(',').Select(s => s.Trim()).ToArray();
                if (refs.Any(v => !ids.Contains(v)) || refs.Distinct().Count() != refs.Length) throw OdtFormText.Invalid();
            }
            // Only selected radios that have a parent are compared, and the parent element is the
            // scope of the comparison.
            if (node.Name.LocalName != "radio" || !Boolean(node, "current-selected") || node.Parent is not { } group) continue;
            var explicitGroup = (string?)node.Elements(Form + "properties").Elements(Form + "property")
                .FirstOrDefault(n => (string?)n.Attribute(Form + "property-name") == "GroupName")?.Attribute(Office + "string-value") ?? "";
            // The key is a non-empty GroupName string property, else form:name, else form:id, else
            // the empty string.
            var key = explicitGroup.Length > 0 ? explicitGroup : (string?)node.Attribute(Form + "name") ?? (string?)node.Attribute(Form + "id") ?? "";
            if (!radios.TryGetValue(group, out var values)) radios[group] = values = [];
            // Two selected radios with the same key under one parent throw, as with two radios
            // named "r", both current-selected="true", in one form.
            if (!values.Add(key)) throw OdtFormText.Invalid();
        }
    }
}
