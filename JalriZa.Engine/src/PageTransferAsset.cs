using JalriZa.Core;
namespace JalriZa.Engine;

/// A transferred page: its hash, snapshot and PDF bytes.
public record PageTransferAsset(string Hash, PageTransferSnapshot Snapshot, byte[] PdfBytes);
