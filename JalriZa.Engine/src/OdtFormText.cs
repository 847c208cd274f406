/*
 * Freezes the form layer of an ODF content document. It checks each form-namespace element against
 * fixed sets of supported controls, parents, properties and attributes, then rewrites each control
 * so its stored content is fixed in place. Freeze snapshots all elements, validates structure and
 * collects control ids in document order, and then checks form:for and draw:control references
 * against those ids. It then walks the form elements in reverse to drop connection and discarded
 * data, normalize choices through OdtFormChoices, make text and password controls read-only, and
 * strip or reject attributes. Synchronize separately re-derives the value attribute of text
 * controls from their content.
 */
namespace JalriZa.Engine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public static class OdtFormText
{
    public static readonly XNamespace Form = "urn:oasis:names:tc:opendocument:xmlns:form:1.0";
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    // Rich textareas have direct text:p children, which are copied to form:current-value.
    public static readonly HashSet<string> TextControls = ["text", "textarea", "combobox", "file"];
    /// <summary>
    /// All control names, text and non-text. Elements adds container, list-entry and property names
    /// that may also appear under office:forms.
    /// </summary>
    public static readonly HashSet<string> Controls = [.. TextControls, .. OdtFormChoices.Controls];
    private static readonly HashSet<string> Elements = [.. Controls, "form", "item", "option", "properties", "property", "list-property", "connection-resource"];
    /// <summary>
    /// These property names survive freezing, and only as boolean or float values.
    /// </summary>
    private static readonly HashSet<string> VisualProperties = ["MultiLine", "RichText", "HScroll", "VScroll", "Align", "VerticalAlign", "Border", "BorderColor", "BackgroundColor", "TextColor", "TextLineColor", "HideInactiveSelection", "LineEndFormat", "MouseWheelBehavior", "WritingMode", "ContextWritingMode"];
    /// <summary>
    /// Properties and attributes in these sets are removed during rewriting rather than rejected.
    /// control-implementation is among them and is written again at the end for elements in
    /// Services.
    /// </summary>
    private static readonly HashSet<string> DiscardProperties = ["ControlTypeinMSO", "ObjIDinMSO", "PropertyChangeNotificationEnabled", "TargetURL", "HelpURL", "Tag", "Referer", "SecondaryRefValue"];
    private static readonly HashSet<string> DiscardAttributes = new("control-implementation datasource command command-type filter order detail-fields master-fields apply-filter escape-processing data-field linked-cell source-cell-range list-source list-source-type list-linkage-type max-length input-required convert-empty-to-null method enctype target-frame navigation-mode tab-cycle allow-deletes allow-inserts allow-updates ignore-result".Split(' '));
    /// <summary>
    /// Base allow-list, which OdtFormChoices.Keys uses for form elements that are not in
    /// OdtFormChoices.Controls.
    /// </summary>
    public static readonly HashSet<string> AllowedAttributes = new("name id title current-value value label disabled printable readonly tab-index tab-stop dropdown size auto-complete".Split(' '));

    /// <summary>
    /// Builds, without throwing, the InvalidDataException that every rejection in both files except
    /// one throws.
    /// </summary>
    public static InvalidDataException Invalid() => new("ODT 表單含尚未支援的控制項、顯示屬性或缺少已儲存內容，請先另存為固定內容。");
    public static bool IsRich(XElement node) => node.Name == Form + "textarea" && node.Elements(Text + "p").Any();
    private static string RichValue(XElement node)
    {
        // Paragraphs are joined with "\n", so paragraphs "a" and "b" give "a\nb". A result over
        // 100,000 characters is rejected.
        var value = string.Join("\n", node.Elements(Text + "p").Select(OdtTextPackage.ParagraphText));
        return value.Length <= 100_000 ? value : throw Invalid();
    }

    public static void Freeze(XDocument doc)
    {
        // All elements are snapshotted first because later steps remove nodes and attributes while
        // these arrays are iterated.
        var nodes = doc.Descendants().ToArray();
        // Form elements under office:forms are kept in document order, so each parent precedes its
        // children.
        var forms = nodes.Where(n => n.Name.Namespace == Form && n.Ancestors().Any(p => p.Name == Office + "forms")).ToArray();
        var formSet = forms.ToHashSet();
        // Outside office:forms, the only form element tolerated is a connection-resource whose
        // parent is in the text namespace, and it is left untouched.
        foreach (var node in nodes.Where(n => n.Name.Namespace == Form && !formSet.Contains(n)))
            if (node.Name.LocalName != "connection-resource" || node.Parent?.Name.NamespaceName != "urn:oasis:names:tc:opendocument:xmlns:text:1.0") throw Invalid();
        // office:forms may carry only automatic-focus or apply-design-mode with a boolean
        // spelling, and may contain only form:form elements and whitespace text. Comments there
        // also throw.
        foreach (var host in nodes.Where(n => n.Name == Office + "forms"))
            if (host.Attributes().Any(a => !a.IsNamespaceDeclaration && (a.Name.Namespace != Form || a.Name.LocalName is not ("automatic-focus" or "apply-design-mode") || a.Value is not ("true" or "false" or "0" or "1"))) || host.Nodes().Any(n => n is XElement e ? e.Name != Form + "form" : n is not XText t || !string.IsNullOrWhiteSpace(t.Value))) throw Invalid();
        // Adding each control id here rejects duplicates, and the set later resolves form:for and
        // draw:control references.
        var ids = new HashSet<string>();
        foreach (var node in forms)
        {
            var local = node.Name.LocalName;
            var parent = node.Parent;
            if (!Elements.Contains(local)) throw Invalid();
            if (local == "formatted-text" && node.Attribute(Form + "control-implementation") is null) throw Invalid();
            var implementation = node.Attribute(Form + "control-implementation");
            // Only the text after the last colon is compared, so
            // "ooo:com.sun.star.form.component.TextField" passes for a text control.
            if (implementation is not null && implementation.Value.Split(':').Last() != "com.sun.star.form.component." + OdtFormChoices.Services.GetValueOrDefault(local, "")) throw Invalid();
            if (node.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)) || local == "properties" && node.Attributes().Any(a => !a.IsNamespaceDeclaration)) throw Invalid();
            // Property names inside one properties block must be distinct. Entries without
            // property-name are ignored by this check.
            if (local == "properties") { var names = node.Elements().Select(n => (string?)n.Attribute(Form + "property-name")).OfType<string>().ToArray(); if (names.Length != names.Distinct().Count()) throw Invalid(); }
            OdtFormChoices.ValidateValues(node);
            // A form sits under office:forms or another form, and properties sit under a control
            // or form. Items belong under a combobox, options under a listbox, and every control
            // directly under a form.
            var correctParent = local == "form" ? parent?.Name == Office + "forms" || parent?.Name == Form + "form" :
                local is "property" or "list-property" ? parent?.Name == Form + "properties" :
                local == "item" ? parent?.Name == Form + "combobox" :
                local == "option" ? parent?.Name == Form + "listbox" :
                local == "properties" ? parent?.Name.Namespace == Form && (Controls.Contains(parent.Name.LocalName) || parent.Name.LocalName == "form") :
                parent?.Name == Form + "form";
            if (!correctParent) throw Invalid();
            if (Controls.Contains(local))
            {
                // The id comes from form:id, else xml:id. It must be non-empty and unique, and
                // when xml:id is present it must equal that id.
                var id = (string?)node.Attribute(Form + "id") ?? (string?)node.Attribute("{http://www.w3.org/XML/1998/namespace}id");
                if (string.IsNullOrEmpty(id) || !ids.Add(id) || node.Attribute("{http://www.w3.org/XML/1998/namespace}id") is { Value: var xmlId } && xmlId != id) throw Invalid();
            }
            // List entries, property entries and connection resources must be leaves, with at most
            // whitespace text.
            if (local is "item" or "option" or "connection-resource" or "property" or "list-property" && (node.Elements().Any() || node.Nodes().Any(n => n is not XText t || !string.IsNullOrWhiteSpace(t.Value)))) throw Invalid();
            // Child elements from other namespaces are refused except text:p paragraphs of a
            // textarea, which form its rich value.
            if (node.Elements().Any(n => n.Name.Namespace != Form && (local != "textarea" || n.Name != Text + "p"))) throw Invalid();
        }
        // Relationships are checked only after every control id is known, so form:for may name a
        // later control.
        OdtFormChoices.ValidateRelationships(forms, ids);
        foreach (var control in nodes.Where(n => n.Name == Draw + "control"))
            if (control.Attribute(Draw + "control") is not { } target || !ids.Contains(target.Value)) throw Invalid();
        // In reverse document order, property entries and options are rewritten before the control
        // or listbox that holds them.
        foreach (var node in Enumerable.Reverse(forms))
        {
            var local = node.Name.LocalName;
            if (local == "connection-resource") { node.Remove(); continue; }
            if (local is "property" or "list-property")
            {
                var name = (string?)node.Attribute(Form + "property-name") ?? "";
                // DefaultControl must name the control service matching the element two levels up,
                // which owns the properties block. It is then dropped like the discarded
                // properties.
                if (name == "DefaultControl" && (string?)node.Attribute(Office + "string-value") != "com.sun.star.form.control." + OdtFormChoices.Services.GetValueOrDefault(node.Parent?.Parent?.Name.LocalName ?? "", "")) throw Invalid();
                if (DiscardProperties.Contains(name) || name == "DefaultControl" || name == "TypedItemList" && local == "list-property") { node.Remove(); continue; }
                if (name == "GroupName")
                {
                    // GroupName is kept only as a string property of a radio with no other
                    // attributes. ValidateRelationships has already read it.
                    if (local != "property" || node.Parent?.Parent?.Name.LocalName != "radio" || (string?)node.Attribute(Office + "value-type") != "string" || node.Attribute(Office + "string-value") is null || node.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != Form + "property-name" && a.Name != Office + "value-type" && a.Name != Office + "string-value")) throw Invalid();
                    continue;
                }
                var type = (string?)node.Attribute(Office + "value-type") ?? "";
                var value = (string?)node.Attribute(Office + (type == "boolean" ? "boolean-value" : "value")) ?? "";
                // Any other entry is kept only if it is a property, not a list-property, with a
                // listed visual name and a boolean spelling or finite invariant-culture float. Its
                // only attributes may be name, type and that value.
                if (local != "property" || !VisualProperties.Contains(name) || type is not ("boolean" or "float") || (type is "boolean" ? value is not ("true" or "false" or "0" or "1") : !double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var converted) || !double.IsFinite(converted)) || node.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != Form + "property-name" && a.Name != Office + "value-type" && a.Name != Office + (type == "boolean" ? "boolean-value" : "value"))) throw Invalid();
                continue;
            }
            if (local == "properties") continue;
            // Normalize runs before the discard loop below, so it still sees data-field and
            // linked-cell.
            OdtFormChoices.Normalize(node);
            if (OdtTypedForm.Supports(local)) OdtTypedForm.Freeze(node);
            // Password contents are dropped, and the control is fixed as read-only with a star
            // echo character.
            if (local == "password")
            {
                node.Attribute(Form + "value")?.Remove();
                node.Attribute(Form + "current-value")?.Remove();
                node.SetAttributeValue(Form + "echo-char", "*");
                node.SetAttributeValue(Form + "readonly", "true");
            }
            if (TextControls.Contains(local))
            {
                var current = (string?)node.Attribute(Form + "current-value");
                var linked = node.Attribute(Form + "data-field") is not null || node.Attribute(Form + "linked-cell") is not null;
                var rich = IsRich(node);
                // A linked text control needs a stored current-value unless it is a rich textarea.
                if (linked && current is null && !rich) throw Invalid();
                // The frozen value is the joined paragraphs for a rich textarea, else
                // current-value, else value, else empty. For example, value="x" without
                // current-value sets both attributes to "x".
                var value = rich ? RichValue(node) : current ?? (string?)node.Attribute(Form + "value") ?? "";
                // A stored current-value on a rich textarea must equal the joined paragraphs
                // exactly.
                if (rich && current is not null && current != value) throw new InvalidDataException("ODT 富文字表單的段落與已儲存文字不一致，請先在原軟體確認內容後重新儲存。");
                node.SetAttributeValue(Form + "current-value", value);
                if (rich) node.Attribute(Form + "value")?.Remove(); else node.SetAttributeValue(Form + "value", value);
                node.SetAttributeValue(Form + "readonly", "true");
            }
            // Attributes are copied to an array because they are removed during the loop.
            foreach (var attr in node.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray())
            {
                    if (attr.Name.Namespace == Form && DiscardAttributes.Contains(attr.Name.LocalName) || attr.Name.Namespace == XLink) { attr.Remove(); continue; }
                    // A remaining attribute must be a form attribute in Keys for this element, or
                    // an xml:id on an element other than item or option.
                    if (!(attr.Name.Namespace == Form && OdtFormChoices.Keys(local).Contains(attr.Name.LocalName)) && (attr.Name != XNamespace.Xml + "id" || local is "item" or "option")) throw Invalid();
            }
            // list-source-type and control-implementation are set after the discard loop removes
            // both, so they survive in the output.
            if (local is "combobox" or "listbox") node.SetAttributeValue(Form + "list-source-type", "value-list");
            if (OdtFormChoices.Services.TryGetValue(local, out var service)) node.SetAttributeValue(Form + "control-implementation", "com.sun.star.form.component." + service);
        }
    }

    /// <summary>
    /// A rich textarea recomputes current-value from its paragraphs and drops value. Any other text
    /// control that has current-value gets value set equal to it.
    /// </summary>
    public static void Synchronize(XDocument doc)
    {
        foreach (var node in doc.Descendants().Where(n => n.Name.Namespace == Form && TextControls.Contains(n.Name.LocalName)))
            if (IsRich(node))
            {
                var rich = RichValue(node);
                node.SetAttributeValue(Form + "current-value", rich);
                node.Attribute(Form + "value")?.Remove();
            }
            else if (node.Attribute(Form + "current-value") is { } current) node.SetAttributeValue(Form + "value", current.Value);
    }
}
