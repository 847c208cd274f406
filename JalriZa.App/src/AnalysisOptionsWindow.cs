/*
 * Lets the user choose which pages (or, for text documents, sections) to re-analyze and a per-item
 * time limit, then hands the result to the caller as a task. Callers await Selection, which
 * completes only when the window closes. It yields a plan if Start passed validation in
 * AnalysisPlan.Create, and null after Cancel, Escape or an unexpected failure. For text documents
 * the same controls are relabeled, and validation messages are reworded from page terms to section
 * terms.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;
using System.Globalization;
using UiTheme = Microsoft.UI.Xaml.ElementTheme;
using FontWeights = Microsoft.UI.Text.FontWeights;
using VirtualKey = Windows.System.VirtualKey;

namespace JalriZa.App;

public sealed class AnalysisOptionsWindow : Window {
  public Task<AnalysisPlan?> Selection => completion.Task;
  /// <summary>
  /// Continuations run asynchronously, so awaiting code does not run inline inside the Closed
  /// handler.
  /// </summary>
  private readonly TaskCompletionSource<AnalysisPlan?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private AnalysisPlan? selected;
  public AnalysisOptionsWindow(Job document,int current,int timeoutSeconds,Window owner,bool textDocument=false) {
    Title="JalriZa · 重新辨識";
    WindowLayout.Size(this,owner,660,680);
    var panel=new StackPanel(){Padding=new Thickness(28),Spacing=16,RequestedTheme=UiTheme.Light,
      Background=new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,246,249,246))};
    panel.Children.Add(new TextBlock(){Text="重新辨識",FontSize=26,FontWeight=FontWeights.SemiBold});
    var scope=new ComboBox(){Header="辨識範圍",HorizontalAlignment=HorizontalAlignment.Stretch};
    scope.Items.Add("接續未完成的頁面");scope.Items.Add("重試失敗或亂碼的頁面");scope.Items.Add("重新辨識目前這一頁");
    scope.Items.Add("重新辨識指定頁碼");scope.Items.Add("重新辨識整份文件");
    // Selects resume (index 0) when resuming would still cover some pages; if that list is empty,
    // it selects the current page (index 2) instead.
    scope.SelectedIndex=AnalysisSelection.Pages(document,AnalysisScope.Resume,0,1,1).Length==0?2:0;
    var range=new TextBox(){Header="原檔頁碼，例如 2-4,7",Text=(current+1).ToString(CultureInfo.InvariantCulture),
      HorizontalAlignment=HorizontalAlignment.Stretch,Visibility=Visibility.Collapsed};
    // The range box is needed only for "specified pages", which is index 3.
    scope.SelectionChanged+=(_,_)=>range.Visibility=scope.SelectedIndex==3?Visibility.Visible:Visibility.Collapsed;
    var timeout=new TextBox(){Header="每頁時間上限（10～600 秒）",Text=timeoutSeconds.ToString(CultureInfo.InvariantCulture)};
    if(textDocument){scope.Items.Clear();
      foreach(string text in new[]{"接續未完成的文字區段","重試失敗的文字區段","重新辨識目前區段","重新辨識指定區段編號","重新辨識整份文件"})
        scope.Items.Add(text);
      // Clearing the items drops the selection, so the default has to be chosen again.
      scope.SelectedIndex=AnalysisSelection.Pages(document,AnalysisScope.Resume,0,1,1).Length==0?2:0;
      range.Header="區段編號，例如 2-4,7";timeout.Header="每區段時間上限（10～600 秒）";}
    var error=new TextBlock(){TextWrapping=TextWrapping.Wrap,Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Firebrick),IsTextSelectionEnabled=true};
    panel.Children.Add(scope);panel.Children.Add(range);panel.Children.Add(timeout);
    panel.Children.Add(new TextBlock(){Text=textDocument?"保留人工遮蔽與保留原文的決定。重跑區段需重新確認；可用 Ctrl+Z 復原，紀錄跨日保存。":"保留人工補框、取消遮蔽與移除頁面的決定。重跑頁面需重新確認；可用 Ctrl+Z 復原，紀錄跨日保存。\n\n若要連人工決定一起清除，請用「文件 → 重新開始這份文件」。",TextWrapping=TextWrapping.Wrap});
    panel.Children.Add(error);
    var actions=new StackPanel(){Spacing=10};
    var go=new Button{Content="開始辨識",Background=new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,8,110,96)),Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)};
    var cancel=new Button{Content="取消"};
    // The list index is cast straight to AnalysisScope, so the order of the items must match the
    // enum. The window closes only after Create succeeds.
    go.Click+=(_,_)=>{try{selected=AnalysisPlan.Create(document,(AnalysisScope)scope.SelectedIndex,current,range.Text,timeout.Text);Close();}
      catch(ArgumentException e){error.Text=textDocument?e.Message.Replace("每頁","每區段").Replace("頁碼","區段編號").Replace("頁面","文字區段").Replace("起頁","起始區段").Replace("迄頁","結束區段"):e.Message;}catch(Exception e){selected=null;StartupDiagnostics.OperationFailure(e);}};
    WindowLayout.Wrap(go,"開始辨識");WindowLayout.Wrap(cancel,"取消");cancel.Click+=(_,_)=>Close();
    actions.Children.Add(go);actions.Children.Add(cancel);
    panel.KeyDown+=(_,e)=>{if(e.Key==VirtualKey.Escape){e.Handled=true;Close();}};
    // Every way of closing the window ends here. TrySetResult ignores any later attempt once the
    // task is already completed.
    Content=WindowLayout.WithActions(panel,actions);Closed+=(_,_)=>completion.TrySetResult(selected);
  }
}
