/*
 * Immutable records describe pages and the masks placed on them, and an Edit pairs a page's state
 * before and after a change. The three optional mask properties marked JsonIgnore are left out of
 * System.Text.Json output when null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriZa.Core;

public record InheritedMaskData(double Padding, string Reason, string Context);

public record Mask(
    string Id,
    Box Bounds,
    string Kind,
    string Text,
    string Origin = "automatic",
    bool Enabled = true,
    int? Start = null,
    string? Identity = null,
    string? Replacement = null,
    string? Canonical = null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? GroupKey = null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? IdentityState = null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] InheritedMaskData? Inherited = null)
{
    /// <summary>
    /// A box whose Valid is false throws InvalidDataException. Otherwise each call gets a fresh
    /// GUID id, "manual" as kind and origin, empty text, and the remaining defaults.
    /// </summary>
    public static Mask Manual(Box box)
    {
        if (!box.Valid) throw new InvalidDataException("遮蔽範圍無效。");
        return new Mask(Guid.NewGuid().ToString(), box, "manual", "", "manual");
    }
}

public record PageState(
    int Number,
    List<Mask> Masks,
    bool Analyzed = false,
    bool Reviewed = false,
    bool Removed = false,
    string? Issue = null,
    string? Configuration = null,
    List<TextLine>? Lines = null,
    string? Location = null,
    bool NeedsRetry = false,
    List<ReviewIssue>? Issues = null);

/// <summary>
/// Stores whole PageState values for both sides rather than a difference between them.
/// </summary>
public record Edit(int Page, PageState Before, PageState After, string? Group = null);
