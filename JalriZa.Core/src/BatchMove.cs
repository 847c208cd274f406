/*
 * Declares three move values numbered by declaration order: Up 0, Down 1, First 2.
 */
namespace JalriZa.Core;

public enum BatchMove
{
    Up,
    Down,
    First
}
