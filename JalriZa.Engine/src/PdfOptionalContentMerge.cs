/*
 * Merges the optional content (layer) properties of several PDF documents into one properties
 * dictionary for a target document, and refuses any layout it cannot carry over. Combine first
 * runs Validate over every input. Validate throws the InvalidDataException built by Unsupported on
 * any unexpected key, wrong value type, reference to another input's group or size limit, so
 * nothing is built from rejected input. Combine then lists the groups of all inputs in one /OCGs
 * array, builds one default configuration from the inputs' defaults, and builds one alternative
 * configuration for each alternative of each input.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace JalriZa.Engine;

internal static class PdfOptionalContentMerge
{
    /// <summary>
    /// The only keys a configuration dictionary may carry; any other key makes Validate throw.
    /// </summary>
    private static readonly HashSet<string> ConfigKeys = new()
    {
        "/Name", "/Creator", "/BaseState", "/ON", "/OFF", "/Intent",
        "/AS", "/Order", "/ListMode", "/RBGroups", "/Locked",
    };

    /// <summary>
    /// Checks each input's default and alternative configurations without changing anything,
    /// throwing Unsupported at the first problem.
    /// </summary>
    public static void Validate(
        PdfDictionary[] properties,
        CancellationToken token = default)
    {
        // The list mode, configuration count and node count are shared across all inputs, so the
        // limits apply to the whole call and not to each input.
        string? mode = null; var configs = 0; var nodes = 0;
        // Step checks for cancellation and caps the total number of visited array entries and
        // configurations at 100000.
        void Step() { token.ThrowIfCancellationRequested();
            if (++nodes > 100000) throw Unsupported(); }
        foreach (var item in properties)
        {
            if (item.Elements.Keys.Any(
                k => k is not "/OCGs" and not "/D" and not "/Configs"))
                throw Unsupported();
            // Groups are compared by object identity, so a reference resolves to a member only if
            // it points at the same dictionary object this input's /OCGs lists.
            var groups = Groups(item).ToHashSet<object>(
                ReferenceEqualityComparer.Instance);
            // Every entry must resolve to one of this input's own groups. A non-dictionary entry
            // already throws inside Dictionary.
            void Touch(PdfArray? array)
            {
                if (array != null) foreach (var value in array.Elements)
                {
                    Step();
                    if (!groups.Contains(Dictionary(value))) throw Unsupported();
                }
            }
            var defaultConfig = Default(item);
            foreach (var config in new[] { defaultConfig }.Concat(Alternatives(item)))
            {
                Step();
                // Counts configurations across all inputs, with each default counted once, and
                // fails past 256.
                if (++configs > 256 || config.Elements.Keys.Any(
                    k => !ConfigKeys.Contains(k))) throw Unsupported();
                var intent = Value(config.Elements["/Intent"]);
                // Only the default configuration may carry /Intent.
                if (config != defaultConfig && intent != null &&
                    intent is not PdfNull) throw Unsupported();
                // The default's /Intent is accepted when it is absent or null, the name /View, or
                // a one-element array whose element is the PdfName /View.
                if (intent != null && intent is not PdfNull &&
                    intent is not PdfName { Value: "/View" } and not PdfNameObject
                    { Value: "/View" } &&
                    !(intent is PdfArray { Elements.Count: 1 } singleIntent &&
                    Value(singleIntent.Elements[0]) is PdfName { Value: "/View" }))
                    throw Unsupported();
                var configMode = Name(config, "/ListMode", "/AllPages");
                // Every configuration of every input must share one list mode, because Combine
                // copies a single list mode into all merged configurations.
                if (configMode is not ("/AllPages" or "/VisiblePages") ||
                    mode != null && configMode != mode) throw Unsupported();
                mode = configMode;
                var baseState = Name(config, "/BaseState", "/ON");
                // A default with /BaseState /Unchanged is rejected, while alternatives may use it.
                if (baseState is not ("/ON" or "/OFF" or "/Unchanged") ||
                    config == defaultConfig && baseState == "/Unchanged")
                    throw Unsupported();
                Touch(Array(config, "/ON")); Touch(Array(config, "/OFF"));
                Touch(Array(config, "/Locked"));
                var enabled = Array(config, "/ON")?.Elements
                    .Select(Dictionary).ToHashSet<object>(
                        ReferenceEqualityComparer.Instance);
                // A group listed in both /ON and /OFF is rejected, so Combine never has to pick
                // between them.
                if (enabled != null && Array(config, "/OFF")
                    ?.Elements.Select(Dictionary).Any(enabled.Contains) == true)
                    throw Unsupported();
                var order = Array(config, "/Order");
                // The visited set starts empty and the depth starts at 0 for each configuration's
                // /Order tree.
                if (order != null) TouchOrder(order, new(), 0,
                    Step, groups);
                var groupsArray = Array(config, "/RBGroups");
                if (groupsArray != null)
                    foreach (var element in groupsArray.Elements)
                        Touch(Value(element) as PdfArray ?? throw Unsupported());
                var visibility = Array(config, "/AS");
                if (visibility != null) foreach (
                    var element in visibility.Elements)
                {
                    Step();
                    var dictionary = Dictionary(element);
                    if (dictionary.Elements.Keys.Any(k =>
                        k is not "/Event" and not "/OCGs" and not "/Category"))
                        throw Unsupported();
                    // A missing /Event falls back to the empty string and is therefore rejected.
                    var ev = Name(dictionary, "/Event", "");
                    if (ev is not ("/View" or "/Print" or "/Export"))
                        throw Unsupported();
                    Touch(Array(dictionary, "/OCGs"));
                    // /Category is required and may hold only names.
                    if (Array(dictionary, "/Category") is not { } categories ||
                        categories.Elements.Any(x => Value(x) is not (PdfName
                            or PdfNameObject))) throw Unsupported();
                }
            }
        }
    }

    /// <summary>
    /// Builds the merged dictionary in the target document. Validation runs before anything is
    /// built.
    /// </summary>
    public static PdfDictionary Combine(
        PdfDocument document,
        PdfDictionary[] properties,
        CancellationToken token)
    {
        Validate(properties, token);
        var result = new PdfDictionary(document);
        var ocgs = new PdfArray(document);
        // Groups keep input order, so the first input's groups come first. Only their references
        // are added.
        foreach (var item in properties)
            foreach (var group in Groups(item))
                ocgs.Elements.Add(group.Reference);
        result.Elements["/OCGs"] = ocgs;
        // Index -1 marks the merged default, which combines the default configuration of every
        // input.
        result.Elements["/D"] = Configuration(-1, null);
        var configs = new PdfArray(document);
        // Each alternative becomes a separate merged configuration that carries the index of the
        // input it came from.
        for (var index = 0; index < properties.Length; index++)
            foreach (var config in Alternatives(properties[index]))
                configs.Elements.Add(Configuration(index, config));
        if (configs.Elements.Count > 0) result.Elements["/Configs"] = configs;
        return result;

        // Builds one merged configuration. When selected is -1, all defaults are combined with
        // base state /ON. Otherwise only input `selected` contributes its alternative's
        // visibility, and because the base state is /Unchanged, every other group keeps its
        // current state.
        PdfDictionary Configuration(int selected, PdfDictionary? alternative)
        {
            token.ThrowIfCancellationRequested();
            var config = new PdfDictionary(document);
            config.Elements.SetName("/BaseState",
                selected < 0 ? "/ON" : "/Unchanged");
            // Validation guarantees all inputs share one list mode, so the first input's default
            // is enough.
            config.Elements.SetName("/ListMode",
                Name(Default(properties[0]), "/ListMode", "/AllPages"));
            // Alternatives are named with their 1-based input number followed by their own /Name.
            // For example, selected 0 gives number 1.
            config.Elements.SetString("/Name", selected < 0 ? "合併圖層" :
                $"文件 {selected + 1} · {alternative!.Elements.GetString("/Name")}");
            if (alternative?.Elements["/Creator"] is { } creator)
                config.Elements["/Creator"] = creator;
            var enabled = new PdfArray(document);
            var disabled = new PdfArray(document);
            var order = new PdfArray(document);
            var locked = new PdfArray(document);
            var radio = new PdfArray(document);
            var visibility = new PdfArray(document);
            for (var index = 0; index < properties.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var item = properties[index];
                // The selected input uses its alternative. Every other input uses its default for
                // order, locks, radio groups and usage.
                var current = index == selected ? alternative! : Default(item);
                if (selected < 0 || selected == index)
                {
                    var baseState = Name(current, "/BaseState", "/ON");
                    var explicitOn = Array(current, "/ON")?.Elements
                        .Select(Dictionary)
                        .ToHashSet<object>(ReferenceEqualityComparer.Instance);
                    var explicitOff = Array(current, "/OFF")?.Elements
                        .Select(Dictionary)
                        .ToHashSet<object>(ReferenceEqualityComparer.Instance);
                    foreach (var group in Groups(item))
                    {
                        // The explicit /OFF list is checked last, but validation ensures a group
                        // is never in both lists. For example, with base /OFF a group in /ON is
                        // enabled, and with base /Unchanged an unlisted group is left out of both
                        // arrays.
                        bool? visible = baseState == "/Unchanged" ? null :
                            baseState != "/OFF";
                        if (explicitOn?.Contains(group) == true) visible = true;
                        if (explicitOff?.Contains(group) == true) visible = false;
                        if (visible.HasValue) (visible.Value ? enabled : disabled)
                            .Elements.Add(group.Reference);
                    }
                }
                // Each input's order tree is wrapped in a sub-array whose first element is a text
                // string, which PDF treats as a label for that input.
                if (Array(current, "/Order") is { Elements.Count: > 0 } element)
                {
                    var block = new PdfArray(document);
                    block.Elements.Add(new PdfString($"文件 {index + 1}"));
                    // The original indirect reference is kept when there is one, so the tree is
                    // shared and not copied.
                    block.Elements.Add(element.Reference ?? (PdfItem)element);
                    order.Elements.Add(block);
                }
                // Locked groups, radio groups and usage entries are appended unchanged, one input
                // after another.
                foreach (var (key, destination) in new[]
                {
                    ("/Locked", locked), ("/RBGroups", radio), ("/AS", visibility),
                })
                    if (Array(current, key) is { } source)
                        foreach (var value in source.Elements)
                            destination.Elements.Add(value);
            }
            config.Elements["/ON"] = enabled;
            config.Elements["/OFF"] = disabled;
            config.Elements["/Order"] = order;
            config.Elements["/Locked"] = locked;
            config.Elements["/RBGroups"] = radio;
            config.Elements["/AS"] = visibility;
            return config;
        }
    }

    /// <summary>
    /// Resolves a single level of indirect reference and returns any other item as it is.
    /// </summary>
    private static PdfItem? Value(PdfItem? item) =>
        item is PdfReference reference ? reference.Value : item;

    private static InvalidDataException Unsupported() =>
        new("這些 PDF 的特殊圖層組態尚無法一起保留。請先分別擷取頁面；原檔未變更。");

    private static PdfDictionary Dictionary(PdfItem item) =>
        Value(item) as PdfDictionary ?? throw Unsupported();

    /// <summary>
    /// Returns null for an absent or null value. Any non-array value throws.
    /// </summary>
    private static PdfArray? Array(PdfDictionary dictionary, string key)
    {
        var value = Value(dictionary.Elements[key]);
        return value == null || value is PdfNull ? null :
            value as PdfArray ?? throw Unsupported();
    }

    /// <summary>
    /// Accepts both name representations and uses the fallback when the value is absent or null.
    /// </summary>
    private static string Name(PdfDictionary dictionary, string key, string fallback) =>
        Value(dictionary.Elements[key]) switch
        {
            null or PdfNull => fallback,
            PdfName value => value.Value,
            PdfNameObject value => value.Value,
            _ => throw Unsupported(),
        };

    /// <summary>
    /// /OCGs is required, and each of its entries must resolve to a dictionary.
    /// </summary>
    private static IEnumerable<PdfDictionary> Groups(PdfDictionary properties) =>
        (Array(properties, "/OCGs") ?? throw Unsupported()).Elements
            .Select(Dictionary);

    private static PdfDictionary Default(PdfDictionary properties) =>
        Dictionary(properties.Elements["/D"]);

    /// <summary>
    /// A missing /Configs means the input has no alternatives.
    /// </summary>
    private static IEnumerable<PdfDictionary> Alternatives(PdfDictionary properties) =>
        Array(properties, "/Configs")?.Elements.Select(Dictionary) ??
        System.Array.Empty<PdfDictionary>();

    /// <summary>
    /// Walks an /Order tree in which nested arrays are sub-lists, strings are labels and every
    /// other entry must be one of this input's groups.
    /// </summary>
    private static void TouchOrder(
        PdfArray array,
        HashSet<PdfArray> visited,
        int depth,
        Action step,
        HashSet<object> groups)
    {
        // Fails below 32 levels of nesting and whenever an array reappears on its own path, which
        // stops cycles.
        if (depth > 32 || !visited.Add(array)) throw Unsupported();
        foreach (var element in array.Elements)
        {
            step();
            var value = Value(element);
            if (value is PdfArray child)
                TouchOrder(child, visited, depth + 1, step, groups);
            else if (value is not (PdfString or PdfStringObject) &&
                !groups.Contains(Dictionary(value!))) throw Unsupported();
        }
        // The array is removed on exit, so one array reused in separate branches is accepted while
        // a cycle is still caught.
        visited.Remove(array);
    }
}
