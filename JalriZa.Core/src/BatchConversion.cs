/*
 * Defines the batch output formats and how each one treats its input. Each format pairs a key with
 * an optional transcript type, which decides its label, which input files it accepts and whether
 * OCR settings must be forced before analysis.
 */
namespace JalriZa.Core;

/// <summary>
/// An independent review snapshot, bound to its project, item and attempt.
/// </summary>
public sealed record BatchPublication(Guid Project, Guid Item, Guid Attempt);

/// <summary>
/// The set of formats that can complete a batch job.
/// </summary>
public sealed record BatchConversionFormat(string Key, TranscriptFormat? Transcript = null)
{
    /// <summary>User-visible batch output choices, in recommended order.</summary>
    public static readonly IReadOnlyList<BatchConversionFormat> Choices =
    [
        new("office-pdf-ocr"),
        new("pdf"),
        new("docx", TranscriptFormat.Word),
        new("xlsx", TranscriptFormat.Excel),
        new("pptx", TranscriptFormat.SlidePages),
        new("pptx-text", TranscriptFormat.SlideText),
        new("html", TranscriptFormat.Html),
        new("epub", TranscriptFormat.Epub)
    ];

    /// <summary>
    /// The OCR format has a fixed label, and transcript formats use their transcript title. Plain
    /// "pdf", or a transcript whose title is null, falls back to the redacted-PDF label.
    /// </summary>
    public string Title => Key == "office-pdf-ocr"
        ? "圖片 Office → 永久遮蔽 PDF"
        : (Transcript is { } transcript ? TranscriptFormats.Title(transcript) : null) ?? "遮蔽 PDF";

    /// <summary>
    /// Keys must be unique, because SingleOrDefault throws on duplicates.
    /// </summary>
    public static BatchConversionFormat Parse(string key)
        => Choices.SingleOrDefault(format => format.Key == key)
            ?? throw new InvalidDataException("不支援的轉檔格式。");

    /// <summary>
    /// For the OCR format, settings pass through only if OCR is already on in a mode other than
    /// "text". Otherwise it returns a copy with OCR enabled in "paddle" mode.
    /// </summary>
    public Settings AnalysisSettings(Settings settings)
        => Key == "office-pdf-ocr" && !(settings.UseOcr && settings.OcrMode != "text")
            ? settings with { UseOcr = true, OcrMode = "paddle" }
            : settings;

    /// <summary>
    /// The OCR format excludes .odt. Transcript formats accept only PDFs, whatever the case of the
    /// extension.
    /// </summary>
    public bool Supports(string path)
        => Key == "office-pdf-ocr"
            ? Path.GetExtension(path).ToLowerInvariant() is ".docx" or ".xlsx" or ".pptx"
            : Transcript is null
                ? SupportsOffice(path)
                : Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ToLowerInvariant makes ".DOCX" match as well.
    /// </summary>
    public static bool SupportsOffice(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".docx" or ".xlsx" or ".pptx" or ".odt";
}
