namespace JalriZa.App;

public sealed partial class MainWindow
{
    private sealed partial class CaseSearchHandler
    {
    }
}
