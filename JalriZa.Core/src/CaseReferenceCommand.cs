using System;

namespace JalriZa.Core;

/// <summary>
/// Describes a task that acts on a case reference, optionally scoped by
/// revision, id, side, workspace page and table selection.
/// </summary>
public sealed record CaseReferenceCommand(
	string Action,
	int? Revision = null,
	CaseReference Reference = null,
	string Id = null,
	string Side = null,
	WorkspacePageTarget WorkspaceTarget = null,
	CaseReferenceTableSelection TableSelection = null);
