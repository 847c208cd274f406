/*
 * Pairs a span, given as start and length, with a Rect array.
 */
namespace JalriZa.Core;

public record ComparisonGlyph(int Start,int Length,double[] Rect);
