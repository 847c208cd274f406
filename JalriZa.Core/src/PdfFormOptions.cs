using System;
using System.IO;
using System.Linq;

namespace JalriZa.Core;

/// <summary>Button group member.</summary>
public record PdfFormButton(bool Radio, string Option, bool Checked, bool InUnison)
{
	/// <summary>
	/// Whether the widgets <paramref name="left"/> and <paramref name="right"/> belong to the same button group:
	/// buttons of the same kind that are the same widget or carry the same name.
	/// </summary>
	public static bool SameGroup(PdfFormField left, PdfFormField right)
		=> left.Button is { Radio: var rb } && right.Button?.Radio == rb
		&& (left.Page == right.Page && left.Annotation == right.Annotation || left.Name.Length > 0 && left.Name == right.Name);

	/// <summary>Whether the group widget <paramref name="field"/> reports checked after a group
	/// SelectField set <paramref name="target"/> to <paramref name="wanted"/>; other group
	/// members follow the radiosInUnison flag, and non-members keep their own state.</summary>
	public static bool After(PdfFormField field, PdfFormField target, bool wanted)
		=> !SameGroup(field, target) ? field.Button!.Checked
		: field.Page == target.Page && field.Annotation == target.Annotation ? wanted
		: (!field.Button!.Radio || field.Button.InUnison) && field.Button.Option == target.Button!.Option ? wanted
		: !wanted && field.Button.Checked;
}

/// <summary>Data of a choice widget's /Opt array; selection by index, since labels need not be
/// unique.</summary>
public record PdfFormOptions(string[] Labels, int[] Selected, bool Multiple, bool Custom, bool Dropdown)
{
	/// <summary>Checks the indices selected by <paramref name="edit"/> and throws if they are not
	/// a valid selection of these options.</summary>
	public void Validate(PdfFormEdit edit)
	{
		// A null selection is accepted only when custom text is allowed, since the typed value
		// then stands in for any index; every other edit must go through the index checks below.
		if (edit.Selected is null && Custom)
			return;
		// A selection by index must leave the value empty, hold one index at most unless Multiple,
		// exactly one for a dropdown, and no repeats, all within the labels. With three labels and
		// Multiple set, [0, 2] passes, while [2, 2] and [3] both throw.
		if (edit.Selected is not { } s || edit.Value.Length != 0 || !Multiple && s.Length > 1
			|| Dropdown && s.Length != 1 || s.Distinct().Count() != s.Length || s.Any(i => i < 0 || i >= Labels.Length))
			throw new InvalidDataException("表單選項無效。");
	}
}

/// <summary>A button state or choice item added by the designer.</summary>
public record PdfDesignOption(string Label, string Export);

/// <summary>A widget added by the designer.</summary>
public record PdfDesignField(int Page, string Original, Box Bounds, string Name, string Value, string? Preset, bool Hidden,
	string? OnName = null, PdfDesignOption[]? Options = null, bool AllowCustom = false)
{
	/// <summary>
	/// Shows the label of the first option whose export equals the value, so the earliest of
	/// duplicate exports wins. With no options or no match, the raw value is shown.
	/// </summary>
	public string DisplayValue() => Options?.FirstOrDefault(o => o.Export == Value)?.Label ?? Value;

	/// <summary>Whether two entries carry the same settings, comparing the options item by item
	/// rather than by reference.</summary>
	public bool SameSettings(PdfDesignField other)
		=> this with { Options = other.Options } == other
			&& (Options is null ? other.Options is null : other.Options is not null && Options.SequenceEqual(other.Options));
}

/// <summary>The designer's record of the fields added to a document.</summary>
public record PdfDesignInfo(string Fingerprint, int Pages, PdfDesignField[] Fields, string[] Reserved,
	PdfNewRadioGroup[]? RadioGroups = null);
