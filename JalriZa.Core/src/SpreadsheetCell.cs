/*
 * Converts between location strings and sheet, row and column, capping rows at 1048576 and columns
 * at 16384.
 */
using System.Text.RegularExpressions;

namespace JalriZa.Core;
/// <summary>標記單一儲存格位置。</summary>
public record SpreadsheetCell(int Unit,string Sheet,string Address,int Row,int Column){
 /// <summary>
 /// Reads the column letters as bijective base 26, so "AB" is 1×26+2=28. Any mismatch or
 /// out-of-range value returns null.
 /// </summary>
 public static SpreadsheetCell? Parse(int unit,string location){var m=Regex.Match(location,@"^(工作表「.+」(?:（隱藏）)?) · ([A-Z]{1,3})([1-9][0-9]{0,6})$");if(!m.Success||!int.TryParse(m.Groups[3].Value,out var row)||row>1048576)return null;int c=0;foreach(var ch in m.Groups[2].Value)c=c*26+ch-'A'+1;if(c>16384)return null;return new SpreadsheetCell(unit,m.Groups[1].Value,m.Groups[2].Value+m.Groups[3].Value,row,c);}
 /// <summary>
 /// Inverse of that parsing. For 28, the decrement gives 27, which yields 'B' and leaves 1, and
 /// that 1 yields 'A', giving "AB".
 /// </summary>
 public static string ColumnName(int column){if(column is<1 or>16384)throw new ArgumentOutOfRangeException(nameof(column));string s="";while(column>0){column--;s=(char)('A'+column%26)+s;column/=26;}return s;}
}
