/*
 * Evaluated on each access, it returns the first existing, fully qualified renderer path from the
 * environment variable, the installed setup, the bundled copy, then Program Files, or null.
 */
namespace JalriZa.Core;

public static class OfficeEngine
{
    public static string? Executable => new[]
    {
        Environment.GetEnvironmentVariable("JALRIZA_OFFICE_RENDERER"),
        new OfficeEngineSetup().InstalledExecutable(),
        Path.Combine(AppContext.BaseDirectory, "OfficeRenderer", "program", "soffice.com"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program", "soffice.com")
    }.FirstOrDefault(path => path is not null && Path.IsPathFullyQualified(path) && File.Exists(path));
}
