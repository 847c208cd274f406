/*
 * Immutable records hold a reflowed case document: titled sections of text blocks, each keeping
 * its source search hit and optional page target.
 */
namespace JalriZa.Core;

public record EmbeddedOutlineResult(DocumentOutline Outline, int Skipped);

public sealed record ReflowBlock(string Text, string Location, CaseSearchHit Source, WorkspacePageTarget? Target = null);

public sealed record ReflowSection(string Title, ReflowBlock[] Blocks, WorkspacePageTarget? Target = null);

public sealed record ReflowSnapshot(ReflowSection[] Sections, int[] Missing, int[] Incomplete) {
    /// <summary>
    /// Always true, whatever the snapshot contains.
    /// </summary>
    public bool ContainsPersonalData => true;
}
