namespace JalriZa.Core;

/// <summary>Whether a case's PDFs are exported one by one only, or may also go out as the whole case at once.</summary>
public enum CasePdfScope
{
    AskEach,
    Every
}
