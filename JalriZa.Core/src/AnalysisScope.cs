/*
 * Declares five scope values, numbered 0 to 4 by declaration order, starting with Resume.
 */
namespace JalriZa.Core;

public enum AnalysisScope
{
    Resume,
    Failed,
    Current,
    Range,
    All
}
