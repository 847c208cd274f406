/*
 * Declares two nested immutable records of frame size and table position, with no logic.
 */
using System.IO.Compression;
namespace JalriZa.Engine;
internal sealed partial class PowerPointTextFlow
{
    /// <summary>
    /// Record equality compares Matrix by array reference, not element by element.
    /// </summary>
    internal sealed record TextFrame(double W,double H,double[] Matrix);
    internal sealed record TableAnchor(int Row,int Column,int Rows,int Columns);
    private sealed partial class Flow:IDisposable
    {
    }
}
