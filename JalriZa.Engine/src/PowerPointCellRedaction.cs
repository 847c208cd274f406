/*
 * Defines the records that pair PowerPoint cell proof bytes and fingerprints with each cell's
 * colour, object and grid position.
 */
using System.Buffers.Binary; namespace JalriZa.Engine;
internal sealed record OfficeCellProofLabel(uint Color, uint ObjectID, int Row, int Column, string[] SourceKeys);
internal sealed record PowerPointCellProofData(byte[] Data,string Fingerprint,string LayerFingerprint,OfficeCellProofLabel[] Cells);
