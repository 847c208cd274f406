namespace JalriZa.Engine;

/// <summary>One native Office drawing containing its shapes, pictures and native table/text objects.</summary>
internal sealed record OfficeHybridLayerDescriptor(
    int Index,
    uint[] ObjectIDs,
    bool IncludesBackground,
    uint? TableID);
