/*
 * Holds three shared static string arrays, with no logic of its own.
 */
namespace JalriZa.Cli;

internal sealed class CommandTables
{
    internal static string[] RedactionOptions;
    internal static string[] OptionShorthands;
    internal static string[] OperationAliases;
}
