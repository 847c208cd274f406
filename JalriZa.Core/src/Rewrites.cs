/*
 * Declares two immutable records carrying positioned text units and digested passages.
 */
using System.Text.Json;

namespace JalriZa.Core;

public record AssistanceUnit(int Position, string Location, string Text);
public record AssistancePassage(string Id, string Text, string Location, string Digest, int Position, int Offset);
