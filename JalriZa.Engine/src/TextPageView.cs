/*
 * Defines a record that pairs a page location with its text.
 */
using JalriZa.Core;

namespace JalriZa.Engine;

public record TextPageView(string Location, string Text);
