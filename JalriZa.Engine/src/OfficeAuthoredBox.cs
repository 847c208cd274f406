/*
 * Holds a box's position and size as four double values.
 */
using System.IO.Compression;
using System.Xml.Linq;
using JalriZa.Core;
namespace JalriZa.Engine;
sealed record OfficeAuthoredBox(double X,double Y,double Width,double Height);
