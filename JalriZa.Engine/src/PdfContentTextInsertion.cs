using System.Security.Cryptography;
using JalriZa.Core;

namespace JalriZa.Engine;

/// <summary>
/// A metadata-free text-content PDF rebuilt from the accepted visible text.
/// The accepted text and source layout identity travel with the
/// bytes so the canonical writer can verify the exact output before publishing.
/// </summary>
/// <param name="Pdf">The rebuilt PDF bytes.</param>
/// <param name="SourceFingerprint">The identity of the source document.</param>
/// <param name="Fingerprint">The identity of the rebuilt bytes.</param>
/// <param name="ReviewPages">The pages flagged for review.</param>
/// <param name="FontFingerprint">The identity of the font used for the inserted text.</param>
/// <param name="Lines">The inserted text lines.</param>
public sealed record PdfContentTextInsertion(
	byte[] Pdf, string SourceFingerprint, string Fingerprint, int[] ReviewPages,
	string FontFingerprint, PdfInsertedTextLine[] Lines);
