/*
 * Holds the audit, OCR, model, output, update, export and identity-review preferences as an
 * immutable record. The constructor fills the first twenty properties with defaults, and the
 * remaining ones are set only through initializers or with-expressions. Signature hashes the
 * record's JSON with Updates cleared, so a change to update preferences alone leaves it unchanged.
 * Validate throws InvalidDataException on the first value it rejects, and Deconstruct returns the
 * same twenty values in constructor order.
 */
using JalriZa.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record Settings
{
    public bool UseOcr { get; init; }
    public bool UseQwen { get; init; }
    /// <summary>
    /// Null means "use the default kinds" through SelectedKinds; an empty array is not null and
    /// selects no kinds.
    /// </summary>
    public string[]? Kinds { get; init; }
    /// <summary>
    /// Validate accepts 10 to 600 inclusive; the constructor default is 120.
    /// </summary>
    public int PageTimeoutSeconds { get; init; }
    public string? ModelDirectory { get; init; }
    public string? QwenModel { get; init; }
    public string? LlamaExecutable { get; init; }
    /// <summary>
    /// Tier, OcrFamily, AuditMode and OcrMode get their defaults only from the constructor, and
    /// Validate limits each one to a fixed set of exact, case-sensitive values.
    /// </summary>
    public string Tier { get; init; }
    public string OcrFamily { get; init; }
    public bool AutoDownload { get; init; }
    public string? OutputDirectory { get; init; }
    public string[]? AllowedOrganizations { get; init; }
    public string AuditMode { get; init; }
    public string OcrMode { get; init; }
    public bool AutoTier { get; init; }
    public bool RecoveryDefault { get; init; }
    /// <summary>Update behavior. Kept out of <see cref="Signature"/> so an update check can never
    /// invalidate a completed audit.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UpdatePreferences? Updates { get; init; }
    /// <summary>Name-ending retention for the next audit.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RetainNameEnding { get; init; }
    /// <summary>Whether a full-fidelity export keeps a traceable archive.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ArchiveExports { get; init; }
    /// <summary>OCR recognition language; only "en" is accepted, absent means the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OcrLanguage { get; init; }
    /// <summary>Export preferences chosen in the settings dialog; unset values are not written.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool AutomaticExportMode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool AutomaticGenericRedactionExport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool AutomaticOriginalCopies { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool GenerateEncodedCopy { get; init; }
    /// <summary>
    /// WhenWritingDefault leaves out the enum's zero value, just as it leaves out false for the
    /// booleans above.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public CasePdfScope CasePdfScope { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ExportAllAsSeries { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? MergeAtCompletion { get; init; }
    /// <summary>Identity review choices: a card write the person approved, names kept out of
    /// templates, and the kind stored for each assignment key; unset values are not written.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool IdentityApproved { get; init; }
    /// <summary>
    /// The constructor does not set the identity and export properties, and Deconstruct does not
    /// return them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? EntityClassifications { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IdentityClassification[]? IdentityClassifications { get; init; }
    /// <summary>
    /// Parameters match the first twenty properties in name and order, so positional construction
    /// and Deconstruct line up.
    /// </summary>
    public Settings(bool UseOcr = true, bool UseQwen = true, string[]? Kinds = null, int PageTimeoutSeconds = 120,
        string? ModelDirectory = null, string? QwenModel = null, string? LlamaExecutable = null, string Tier = "low",
        string OcrFamily = "small", bool AutoDownload = true, string? OutputDirectory = null, string[]? AllowedOrganizations = null,
        string AuditMode = "standard", string OcrMode = "paddle", bool AutoTier = true, bool RecoveryDefault = false,
        UpdatePreferences? Updates = null, bool? RetainNameEnding = null, bool? ArchiveExports = null, string? OcrLanguage = null)
    {
        this.UseOcr = UseOcr;
        this.UseQwen = UseQwen;
        this.Kinds = Kinds;
        this.PageTimeoutSeconds = PageTimeoutSeconds;
        this.ModelDirectory = ModelDirectory;
        this.QwenModel = QwenModel;
        this.LlamaExecutable = LlamaExecutable;
        this.Tier = Tier;
        this.OcrFamily = OcrFamily;
        this.AutoDownload = AutoDownload;
        this.OutputDirectory = OutputDirectory;
        this.AllowedOrganizations = AllowedOrganizations;
        this.AuditMode = AuditMode;
        this.OcrMode = OcrMode;
        this.AutoTier = AutoTier;
        this.RecoveryDefault = RecoveryDefault;
        this.Updates = Updates;
        this.RetainNameEnding = RetainNameEnding;
        this.ArchiveExports = ArchiveExports;
        this.OcrLanguage = OcrLanguage;
    }

    /// <summary>
    /// With Kinds null this returns the six defaults, from "name" through "address"; otherwise it
    /// returns Kinds as is, which may be empty or contain duplicates.
    /// </summary>
    [JsonIgnore]
    public string[] SelectedKinds => Kinds ?? ["name", "nationalID", "phone", "email", "account", "address"];
    /// <summary>
    /// SHA-256 of the UTF-8 JSON gives 32 bytes, written as 64 lowercase hex characters. The
    /// with-expression clears Updates on a copy, so this record itself keeps its Updates. Any other
    /// changed property changes the hash.
    /// </summary>
    [JsonIgnore]
    public string Signature => Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(JalriZa.Core.Json.Encode(this with { Updates = null }))));

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one message is reported even when
    /// several values are bad.
    /// </summary>
    public void Validate()
    {
        // Update preferences are checked first, so their exception comes before any of the checks
        // below.
        Updates?.Validate();
        // Null passes; only the exact string "en" is accepted, so "EN" fails.
        if (OcrLanguage is not null and not "en") throw new InvalidDataException("不支援此 OCR 語言。");
        if (!(new[] { "standard", "enhanced", "rules" }).Contains(AuditMode)
            || !(new[] { "paddle", "auto", "text" }).Contains(OcrMode))
            throw new InvalidDataException("辨識模式無效。");
        if (!(new[] { "low", "medium", "high" }).Contains(Tier)
            || !(new[] { "small", "medium" }).Contains(OcrFamily))
            throw new InvalidDataException("模型等級無效。");
        // Blank or whitespace-only entries pass and mean automatic setup. A relative path such as
        // "models" fails. Path.IsPathFullyQualified follows the current platform's rules, so the
        // same text can pass on one operating system and fail on another.
        if (new[] { OutputDirectory, ModelDirectory, QwenModel, LlamaExecutable }
            .Any(p => !string.IsNullOrWhiteSpace(p) && !Path.IsPathFullyQualified(p)))
            throw new InvalidDataException("輸出資料夾與自訂模型請填完整路徑，或留空使用自動設定。");
        // Both bounds are inclusive: 10 and 600 pass, while 9 and 601 fail.
        if (PageTimeoutSeconds < 10 || PageTimeoutSeconds > 600)
            throw new InvalidDataException("單頁時間上限須介於 10 至 600 秒。");
        // Uses SelectedKinds, so null Kinds checks the six defaults, and they all pass. Any kind
        // outside these twelve, compared case-sensitively, fails; "Name" would be rejected. An
        // empty array passes.
        if (SelectedKinds.Except(["name", "nationalID", "phone", "email", "account", "address",
                "organization", "location", "businessID", "passport", "licensePlate", "birthDate"]).Any())
            throw new InvalidDataException("未知個資類別。");
    }

    /// <summary>
    /// Returns the constructor's twenty values in the same order, so the result of deconstructing
    /// can be passed back to the constructor. The export and identity properties are not included.
    /// </summary>
    public void Deconstruct(out bool UseOcr, out bool UseQwen, out string[]? Kinds, out int PageTimeoutSeconds,
        out string? ModelDirectory, out string? QwenModel, out string? LlamaExecutable, out string Tier,
        out string OcrFamily, out bool AutoDownload, out string? OutputDirectory, out string[]? AllowedOrganizations,
        out string AuditMode, out string OcrMode, out bool AutoTier, out bool RecoveryDefault,
        out UpdatePreferences? Updates, out bool? RetainNameEnding, out bool? ArchiveExports, out string? OcrLanguage)
    {
        UseOcr = this.UseOcr;
        UseQwen = this.UseQwen;
        Kinds = this.Kinds;
        PageTimeoutSeconds = this.PageTimeoutSeconds;
        ModelDirectory = this.ModelDirectory;
        QwenModel = this.QwenModel;
        LlamaExecutable = this.LlamaExecutable;
        Tier = this.Tier;
        OcrFamily = this.OcrFamily;
        AutoDownload = this.AutoDownload;
        OutputDirectory = this.OutputDirectory;
        AllowedOrganizations = this.AllowedOrganizations;
        AuditMode = this.AuditMode;
        OcrMode = this.OcrMode;
        AutoTier = this.AutoTier;
        RecoveryDefault = this.RecoveryDefault;
        Updates = this.Updates;
        RetainNameEnding = this.RetainNameEnding;
        ArchiveExports = this.ArchiveExports;
        OcrLanguage = this.OcrLanguage;
    }
}

/// <summary>The identity key stored for one assignment key of the grouped review.</summary>
public sealed record IdentityClassification(string AssignmentKey, string Key);
