namespace JalriZa.Tests;

/// <summary>A temporary folder for one test, deleted afterwards.</summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("jalriza-test-").FullName;
    public string Path(string name) => System.IO.Path.Combine(Root, name);
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
