/*
 * Enforces an allowlist on ODT text-formatting XML, using rules read once from an embedded JSON
 * catalog. The static constructor compiles named formats into anchored regexes, then builds one
 * policy per namespace URI from element names and attribute rules. Validate checks an element
 * against its own namespace's policy and each attribute against the policy of the attribute's
 * namespace, throwing the same InvalidDataException for anything unlisted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalriZa.Engine;

internal static class OdtTextPolicy
{
    private static readonly Dictionary<string, Policy> policies;

    static OdtTextPolicy()
    {
        using var stream = typeof(OdtTextPolicy).Assembly.GetManifestResourceStream("JalriZa.odt-text-policy.json")
            ?? throw new InvalidDataException("缺少 ODT 文字格式規則。");
        var catalog = JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("無法讀取 ODT 文字格式規則。");
        // Formats are compiled first because attribute specs refer to them by key when the
        // namespaces are compiled next.
        var formats = catalog.Formats.ToDictionary(entry => entry.Key, entry => CompilePattern(entry.Value));
        policies = catalog.Namespaces.ToDictionary(entry => entry.Key, entry => Compile(entry.Value, formats));
    }

    /// <summary>
    /// The non-capturing group keeps alternation inside the anchors: for pattern a|b, plain \Aa|b\z
    /// would accept any value starting with a, while \A(?:a|b)\z accepts only a or b.
    /// NonBacktracking keeps matching linear in input length.
    /// </summary>
    private static Regex CompilePattern(string pattern) => new(@"\A(?:" + pattern + @")\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static Policy Compile(Specification spec, Dictionary<string, Regex> formats)
    {
        var attributes = new Dictionary<string, Rule>();
        foreach (var attribute in spec.Attributes)
        {
            Regex? pattern = null;
            if (attribute.Format is not null)
            {
                // Format and Pattern are mutually exclusive, and a Format must name a known entry;
                // an attribute with neither gets a null pattern and accepts any value.
                if (attribute.Pattern is not null || !formats.TryGetValue(attribute.Format, out pattern))
                    throw new InvalidDataException("ODT 文字格式規則不完整。");
            }
            else if (attribute.Pattern is not null)
                pattern = CompilePattern(attribute.Pattern);

            var rule = new Rule(attribute.Owners.ToHashSet(), pattern);
            // All listed names share one Rule, and Dictionary.Add throws if a name repeats within
            // the namespace.
            foreach (var name in attribute.Names)
                attributes.Add(name, rule);
        }
        return new(spec.Elements, attributes);
    }

    internal static void Validate(XElement element)
    {
        InvalidDataException Invalid() => new(
            "ODT 含無法安全審查的文字格式或屬性，請在文書軟體另存，或改用 PDF 流程。");
        if (!policies.TryGetValue(element.Name.NamespaceName, out var policy) ||
            !policy.Elements.Contains(element.Name.LocalName))
            throw Invalid();

        // Rule owners are compared as prefixed names, so this depends on the prefix in scope
        // rather than the namespace URI.
        var owner = element.GetPrefixOfNamespace(element.Name.Namespace) + ":" + element.Name.LocalName;
        foreach (var attribute in element.Attributes())
        {
            if (attribute.IsNamespaceDeclaration) continue;
            if (!policies.TryGetValue(attribute.Name.NamespaceName, out var namespacePolicy) ||
                !namespacePolicy.Attributes.TryGetValue(attribute.Name.LocalName, out var rule) ||
                (rule.Owners.Count > 0 && !rule.Owners.Contains(owner)) ||
                (rule.Pattern is not null && !rule.Pattern.IsMatch(attribute.Value)))
                throw Invalid();
        }
    }

    private sealed record AttributeSpec(string[] Names, string[] Owners, string? Pattern, string? Format);
    private sealed record Catalog(
        Dictionary<string, string> Formats,
        Dictionary<string, Specification> Namespaces);
    private sealed record Specification(
        HashSet<string> Elements,
        AttributeSpec[] Attributes);
    private sealed record Rule(HashSet<string> Owners, Regex? Pattern);
    private sealed record Policy(
        HashSet<string> Elements,
        Dictionary<string, Rule> Attributes);
}
