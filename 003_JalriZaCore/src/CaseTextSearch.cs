namespace JalriZa.Core;

/// <summary>How a case search matched: exact characters within words, or by meaning over whole documents.</summary>
public enum CaseSearchMode { WholeWord, Document }

/// <summary>
/// The text a case search reads: the recognised text lines each document's job keeps per page.
/// Documents not analysed yet have no text here.
/// </summary>
public sealed class TextPipeline(LocalStore store)
{
    public static string Notice() => "搜尋只讀取已辨識完成的文字；尚未辨識或辨識失敗的頁面不在結果內。";

    /// <summary>The source and the text of each kept page of the document, lines joined by line breaks; null when it has no job.</summary>
    public (string Source, (int Page, string Text)[] Pages)? Read(string fingerprint)
    {
        if (store.Load(fingerprint) is not { } job) return null;
        return (job.Source, [.. job.Pages.Where(page => !page.Removed && page.Lines is { Count: > 0 })
            .Select(page => (page.Number, string.Join('\n', page.Lines!.Select(line => line.Text))))]);
    }
}
