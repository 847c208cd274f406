/*
 * Turns a spreadsheet cell's numeric serial into "yyyy/MM/dd" text, with a time when there is a
 * fraction, or null when the cell is not date-formatted or the value is out of range. The style
 * index selects a cellXfs entry. Its numFmtId must be a listed built-in date id, or point to a
 * custom format code that, once cleaned, contains d together with m or y.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalriZa.Engine;

static class ExcelDate
{
  public static string? Display(string value, string? style, XDocument? styles, bool date1904)
  {
    if (!int.TryParse(style ?? "0", out int index) || index < 0 ||
      !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) ||
      !double.IsFinite(serial)) return null;
    XElement[] cells = styles?.Descendants().FirstOrDefault(e => e.Name.LocalName == "cellXfs")?.Elements().ToArray() ?? [];
    if (index >= cells.Length || !int.TryParse((string?)cells[index].Attribute("numFmtId"), out int format)) return null;
    int[] builtIn = [14, 15, 16, 17, 22, 27, 28, 29, 30, 31, 34, 35, 36, 50, 51, 52, 53, 54, 57, 58];
    string code = (string?)styles?.Descendants().FirstOrDefault(e => e.Name.LocalName == "numFmt" && (string?)e.Attribute("numFmtId") == format.ToString(CultureInfo.InvariantCulture))?.Attribute("formatCode") ?? "";
    // Drops quoted literals, backslash escapes and bracketed sections, so letters inside them do
    // not count as date parts.
    code = Regex.Replace(code, @"""[^""]*""|\\.|\[[^\]]*\]", "").ToLowerInvariant();
    if (!builtIn.Contains(format) && (!code.Contains('d') || !code.Contains('m') && !code.Contains('y'))) return null;
    if (serial is < 0 or >= 2_958_466) return null;
    // In the 1900 system, serial 60 is February 29, 1900, which DateTime cannot represent, so it
    // is returned as fixed text.
    if (!date1904 && (int)serial == 60) return "1900/02/29";
    try
    {
      // Serials from 61 on subtract one day for that extra date: 61 becomes 1899-12-31 plus 60
      // days, which is 1900-03-01.
      DateTime date = (date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 31)).AddDays((int)serial - (!date1904 && serial >= 61 ? 1 : 0));
      // The fraction of a day becomes whole seconds, so 0.5 gives 43200, shown as 12:00:00.
      int seconds = (int)Math.Round((serial - Math.Floor(serial)) * 86400);
      return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + (seconds > 0 ? $" {seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}" : "");
    }
    catch (ArgumentOutOfRangeException) { return null; }
  }
}
