/*
 * Pairs a draft with PDF bytes and digest, always flagged personal.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public sealed record PdfContentDraftSession(PdfContentDraft Draft, byte[] Pdf, string JournalDigest)
{ public bool ContainsPersonalData => true; public bool VerifiedForAI => false; }
