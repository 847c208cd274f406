/*
 * Declares nine copy kinds, numbered 0 to 8 by declaration order, starting with Standard.
 */
namespace JalriZa.Core;

public enum ExportCopyKind
{
    Standard,
    Numbered,
    Marked,
    Compressed,
    OfficePdf,
    WordTranscript,
    ExcelTranscript,
    SlideDeck,
    ReadingCopy
}
