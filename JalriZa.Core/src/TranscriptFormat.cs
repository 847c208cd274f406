/*
 * Declares six transcript formats, numbered 0 to 5 by declaration order, starting with Word.
 */
namespace JalriZa.Core;

public enum TranscriptFormat
{
    Word,
    Excel,
    SlidePages,
    SlideText,
    Html,
    Epub
}
