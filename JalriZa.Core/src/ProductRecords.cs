/*
 * Turns a batch snapshot into Traditional Chinese status labels, a one-line summary, per-item
 * next-step advice and a standalone HTML work report, and it checks Bates numbering settings
 * before labels are produced. The status methods read each item's exclusion flag, State,
 * ConversionPhase, Conversion, Output and ExportError. Html builds one table row per item from
 * those methods, adds the summary, and HTML-encodes the text it receives. BatesNumbering.Resolve
 * is meant to be called first to validate the settings and page range, and Label then formats the
 * individual numbers.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;

public static class BatchReport
{
    /// <summary>
    /// Each fingerprint gets an ":included" or ":excluded" tag, and the tagged strings are sorted
    /// ordinally before hashing. As a result, reordering the items leaves the lowercase hex SHA-256
    /// unchanged, but excluding or including any item changes it.
    /// </summary>
    internal static string ScopeSignature(BatchSnapshot snapshot) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
            "\n",
            snapshot.Items.Select(i => i.Fingerprint + (i.IsExcluded ? ":excluded" : ":included")).Order(StringComparer.Ordinal)))));
    /// <summary>
    /// Every project maps to one fixed file name in the directory: the Guid's default string form
    /// followed by "-report.html".
    /// </summary>
    public static string LatestPath(string directory, Guid project) =>
        Path.Combine(directory, project + "-report.html");

    /// <summary>
    /// Any state not listed, including "failed" and "cancelled", falls through to "未完成". This is
    /// why the item overload and Summary give cancelled items their own "已取消" label.
    /// </summary>
    public static string StateTitle(string state) => state switch
    {
        "queued" => "等待",
        "running" => "辨識中",
        "paused" => "已暫停",
        "completed" => "辨識完成",
        "attention" => "部分待處理",
        _ => "未完成"
    };

    /// <summary>
    /// A queue item renders with its immediate user-visible phase.
    /// </summary>
    public static string StateTitle(BatchItem item)
    {
        // Exclusion is checked first and overrides everything else. After that, the
        // ConversionPhase arms come before the State guards, so a "publishing" phase shows "儲存中"
        // even when State is already "completed".
        if (item.IsExcluded) return "不在本次範圍";
        return item.ConversionPhase switch
        {
            "publishing" => "儲存中",
            "cancelling" => "取消中",
            _ when item.State == "cancelled" => "已取消",
            _ when item.State == "completed" && item.Conversion is not null => "轉檔完成",
            _ when item.State == "running" && item.Conversion is not null => "處理中",
            _ => StateTitle(item.State)
        };
    }

    public static string Summary(IReadOnlyList<BatchItem> items)
    {
        // all keeps the full list for the total and the out-of-scope count. items is then narrowed
        // to included items, and every other count uses that narrowed list.
        var all = items;
        items = items.Where(i => !i.IsExcluded).ToArray();
        var completed = items.Count(i => i.State == "completed");
        var converted = items.Count(i => i.State == "completed" && i.Conversion is not null);
        // Example: 5 items, one excluded. Of the other 4, three are completed (one converted) and
        // one is failed. The result is "共 5 份 · 辨識完成 2 份 · 轉檔完成 1 份 · 待處理 1 份（未完成 1 份） · 範圍外 1 份".
        var production = converted == 0 ? $"辨識完成 {completed} 份" : $"辨識完成 {completed - converted} 份 · 轉檔完成 {converted} 份";
        (string State, string Title)[] stateOrder =
        [
            ("queued", "等待"), ("running", "處理中"), ("paused", "已暫停"),
            ("attention", "部分待處理"), ("failed", "未完成"), ("cancelled", "已取消")
        ];
        // Only the states in stateOrder with a nonzero count appear in the parentheses. An
        // included item whose State is not in that list still counts toward 待處理 but is not named.
        var states = string.Join(" · ", stateOrder.Select(pair =>
            (Title: pair.Title, Count: items.Count(i => i.State == pair.State))).Where(pair =>
            pair.Count > 0).Select(pair => $"{pair.Title} {pair.Count} 份"));
        return $"共 {all.Count} 份 · {production} · 待處理 {items.Count - completed} 份"
            + (states.Length == 0 ? "" : $"（{states}）")
            + (all.Count == items.Count ? "" : $" · 範圍外 {all.Count - items.Count} 份");
    }

    public static string NextStep(BatchItem item)
    {
        // The checks run in a fixed order: exclusion, then running, then ExportError, then State.
        // So a failed or completed item with an ExportError gets the retry-export advice instead
        // of its state-specific advice.
        if (item.IsExcluded)
            return "此工作未納入本次處理與分享範圍；原狀態為「"
                + (item.State == "cancelled" ? "已取消" : StateTitle(item.State))
                + "」，順序與結果保留。需繼續時，選取後按「納入處理與分享」。";
        if (item.State == "running") return "工作仍在進行；請回工作清單查看最新進度。";
        if (item.ExportError is not null)
            return "另存尚未完成。開啟選取文件檢查後重試另存，不必重新辨識全部內容。";
        return item.State switch
        {
            "queued" or "paused" => "回工作清單按「開始／繼續」，接續尚未完成的工作。",
            "failed" => "回工作清單查看失敗原因；選取後按「將選取文件重新排隊」，再按「開始／繼續」。",
            "attention" => "開啟選取文件檢查原因；需要再次辨識時，選取後按「將選取文件重新排隊」。",
            "cancelled" => "此工作已取消；若仍需處理，選取後按「將選取文件重新排隊」。",
            "completed" when item.Output is null =>
                "已完成辨識，尚無本次另存紀錄。開啟選取文件檢查後另存副本。",
            "completed" when item.Conversion == "office-pdf-ocr" =>
                "要補遮蔽，請由工作清單開啟可編輯的 PDF。此處列出的是永久遮蔽輸出，不能還原成 Office。",
            "completed" => "可查看已另存副本。需要補遮蔽時，由工作清單開啟原工作後再次另存。",
            _ => "請回工作清單查看最新狀態。"
        };
    }

    /// Returns an HTML work report. projectName and paths are HTML-encoded.
    public static string Html(BatchSnapshot snapshot, string projectName, IReadOnlyDictionary<string, string>? outputs = null)
    {
        string E(string m) => WebUtility.HtmlEncode(m);
        static string Time(double seconds) => seconds.ToString("F1", CultureInfo.InvariantCulture) + " 秒";
        var rows = new StringBuilder();
        var n = 0;
        foreach (var item in snapshot.Items)
        {
            string copy;
            if (item.Output is null)
            {
                // The historical outputs dictionary is looked up by fingerprint only when the
                // queue item has no Output of its own.
                var historical = outputs?.GetValueOrDefault(item.Fingerprint);
                copy = historical is null ? "無副本紀錄" : "歷史副本 · " + historical;
            }
            else
            {
                copy = "佇列最近一次另存 · " + item.Output;
            }
            // The conversion prefix uses the Title that BatchConversionFormat.Parse gives for the
            // item's Conversion string.
            var conversion = item.Conversion is null ? ""
                : "轉為" + BatchConversionFormat.Parse(item.Conversion).Title + " · ";
            // ++n numbers the rows from 1 in snapshot order. The (int) cast truncates the
            // percentage, so a Fraction of 0.999 shows as 99%.
            rows.Append(
                $"<tr><td>{++n}</td><td>{E(Path.GetFileName(item.Source))}<small class=\"source\">原件：{E(item.Source)}</small></td><td>{StateTitle(item)}</td>"
                + $"<td>{(int)(item.Fraction * 100)}%</td><td>{Time(item.ElapsedSeconds)}</td>"
                + $"<td>{E(conversion + item.Message + (item.ExportError is null ? "" : "；最近一次另存失敗：" + item.ExportError))}"
                + $"<p class=\"next\">下一步：{E(NextStep(item))}</p></td><td>{E(copy)}</td></tr>");
        }
        // The generation time is UTC in round-trip "O" format. The narrow-screen CSS labels cells
        // by nth-child position, so the seven td cells in each row must stay in the same order as
        // the header columns.
        return "<!doctype html><html lang=\"zh-Hant\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>JalriZa 工作報告</title>"
            + "<style>body{font:16px system-ui;max-width:1200px;margin:32px auto;padding:0 20px;color:#183c33}table{border-collapse:collapse;width:100%}td,th{padding:12px;text-align:left;border-bottom:1px solid #ccc;overflow-wrap:anywhere}th{background:#edf4f0}p{line-height:1.6}small.source{display:block;color:#53665f;margin-top:6px;font-size:12px}.next{font-weight:600}td{vertical-align:top}table{table-layout:fixed}th:nth-child(1){width:32px}th:nth-child(3){width:116px}th:nth-child(4){width:48px}th:nth-child(5){width:72px}th,td:nth-child(1),td:nth-child(3),td:nth-child(4),td:nth-child(5){white-space:nowrap}summary{cursor:pointer;font-weight:600}details{margin:16px 0}details p{color:#53665f}@media screen and (max-width:800px){table,tbody,tr,td{display:block;width:auto!important}thead{display:none}tr{border:1px solid #ccd8d2;border-radius:8px;margin:16px 0;padding:8px 0}td{border:0;padding:6px 12px;white-space:normal!important}td:before{font-weight:600}td:nth-child(1):before{content:'順序：'}td:nth-child(2):before{content:'文件：'}td:nth-child(3):before{content:'狀態：'}td:nth-child(4):before{content:'進度：'}td:nth-child(5):before{content:'費時：'}td:nth-child(6):before{content:'處理說明：'}td:nth-child(7):before{content:'副本位置（未校驗）：'}td:nth-child(7){overflow-wrap:anywhere}small.source{font-size:13px}}@media print{body{font-size:11px}tr{break-inside:avoid}details{display:none}}</style>"
            + $"<h1>工作處理報告</h1><h2>{E(projectName)}</h2><p>產生時間：{DateTimeOffset.UtcNow:O} · {E(Summary(snapshot.Items))} · 有佇列副本紀錄 {snapshot.Items.Count(i => i.Output is not null)} 份 · 累計 {Time(snapshot.Items.Sum(i => i.ElapsedSeconds))}</p>"
            + "<p>辨識完成不等於人工確認。這份報告含檔名與本機路徑，不是匿名 AI 交接文件。</p><details><summary>報告與副本說明</summary><p>這是產生當下的工作快照；「待處理」包含範圍內等待、處理中、暫停、失敗及已取消文件；範圍外另計，不會執行，也不刪除歷史。辨識完成不等於已完成人工確認。本佇列不會自動確認人工檢查；指定轉檔格式或啟用自動另存時會輸出副本。辨識完成仍可開啟檢查與另存；「歷史副本」來自案件的匯出紀錄。報告列出記錄的路徑，未校驗檔案是否仍存在或符合最新修改。本報告含本機檔名及路徑，並非供 AI 使用的匿名文件。</p></details>"
            + "<table><thead><tr><th>順序</th><th>文件</th><th>狀態</th><th>進度</th><th>費時</th><th>處理說明</th><th>副本來源與位置（未校驗）</th></tr></thead><tbody>" + rows + "</tbody></table></html>";
    }
}

/// <summary>可重現的 Bates／批次編號設定。</summary>
public sealed record BatesNumbering(string Prefix = "證-", string Suffix = "",
    int Start = 1, int Digits = 4, string Pages = "", string Position = "bottomRight",
    string Font = "sans", int Size = 12, bool AutomaticStart = false)
{
    /// <summary>
    /// Resolve returns the output page range that gets numbers. It throws InvalidDataException when
    /// a setting is out of range, when an affix is longer than 64 characters or contains control,
    /// line-separator, paragraph-separator or format characters, or when the position or font is
    /// not one of the listed names.
    /// </summary>
    public (int First, int Last) Resolve(int retainedCount)
    {
        if (Start is < 0 or > 999_999_999 || Digits is < 1 or > 9 || Size is < 8 or > 36)
            throw new InvalidDataException("起號須為 0–999999999，位數為 1–9，字級為 8–36。");
        foreach (var affix in new[] { Prefix, Suffix }) { if (affix is { Length: <= 64 } && affix.All(c => !char.IsControl(c) && char.GetUnicodeCategory(c) is not (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format))) continue; throw new InvalidDataException("編號前後綴各限 64 字元，請使用單行文字。"); }
        if (Position is not ("topLeft" or "topCenter" or "topRight" or "bottomLeft" or "bottomCenter" or "bottomRight") ||
            Font is not ("sans" or "serif" or "mono"))
            throw new InvalidDataException("編號位置或字型無效。");
        int first = 1, last = retainedCount;
        if (!string.IsNullOrWhiteSpace(Pages))
        {
            // "2" splits into one part, so p[0] and p[^1] both give 2. "2-5" gives 2 to 5. "2-5-7"
            // has three parts and is rejected. "-3" fails because the empty first part does not
            // parse. When Pages is blank the range is 1 to retainedCount, which fails below if
            // retainedCount is 0.
            var p = Pages.Trim().Split('-');
            if (p.Length > 2 || !int.TryParse(p[0], out first) ||
                !int.TryParse(p[^1], out last)) throw new InvalidDataException("請輸入輸出頁次，例如 2 或 2-5。");
        }
        if (first < 1 || last < first || last > retainedCount) throw new InvalidDataException("編號範圍超過保留的輸出頁數。");
        // This keeps Start plus the range width at or below 999,999,999. For example, Start
        // 999,999,998 with pages 1-3 needs a width of 2 but only 1 is available, so it throws.
        if (last - first > 999_999_999 - Start) throw new InvalidDataException("最後一個卷證編號超出上限。");
        return (first, last);
    }
    /// <summary>
    /// Label pads Start plus offset with zeros to at least Digits digits; a longer number is not
    /// cut. Start 1, Digits 4, offset 2 gives "證-0003". checked makes int overflow throw an
    /// OverflowException.
    /// </summary>
    public string Label(int offset) => Prefix + checked(Start + offset).ToString("D" + Digits, CultureInfo.InvariantCulture) + Suffix;
}
