using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App;

public sealed partial class MainWindow
{
  // The outline editor runs through OutlineDialog (EditOutline), which loads the stored outline
  // draft, scans candidates, suggests levels, saves, and exports the copy with bookmarks or the
  // portable outline draft.
  Task EditOutlineAsync() => EditOutline();
}
