/*
 * Runs two modal editors on the main window: one for a case reference that links two anchored
 * places in case documents, and one for the bookmark outline of the open PDF. The reference editor
 * reopens its dialog in a loop, so the user can leave it to pick an endpoint through case search
 * and come back with the name and note kept. It writes through ReferenceRequest with the caller's
 * revision. The outline editor loads a local draft and falls back to the PDF's embedded bookmarks,
 * read by the worker, when the draft has revision 0. It then builds an OutlineDialog whose own
 * handlers do the editing and saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalriZa.Core;

namespace JalriZa.App
{
	public sealed partial class MainWindow : Window
	{
		/// <summary>
		/// Returns the reference id once a write succeeds, or null when the user cancels or the
		/// loop stops because windowClosed is set. A new reference gets a fresh GUID. An existing
		/// one keeps its id, label, note and anchors, and initialFrom is used only when there is no
		/// original.
		/// </summary>
		async Task<string?> EditReferenceMetadata(string project, WorkspacePageTarget workspaceTarget, CaseReferenceAnchor initialFrom, CaseReferenceTableSelection tableSelection, int revision, CaseReference? original)
		{
			var id = original?.Id ?? Guid.NewGuid().ToString();
			var name = original?.Label ?? "";
			var note = original?.Note ?? "";
			var from = original?.From ?? initialFrom;
			CaseReferenceAnchor? to = original?.To;
			// Carries an error from one dialog pass to the next, such as a failed endpoint
			// capture, so the rebuilt dialog can show it.
			var message = "";

			// Each pass builds a new dialog from the current name, note and anchors. Leaving it to
			// pick an endpoint ends the pass, and the next pass shows the updated anchor.
			while (!windowClosed)
			{
				// The token covers only the requests made in this pass; it is disposed when the
				// pass ends.
				using var lifetime = new CancellationTokenSource();
				var saving = false;
				// Set to "from" or "to" when an endpoint button closed the dialog. If it is still
				// null after the dialog closes without saving, the user cancelled.
				string? choice = null;
				var saved = false;
				var nameBox = new TextBox { Header = "引用名稱", PlaceholderText = "例如：付款條款與證詞", Text = name, MaxLength = 160 };
				var noteBox = new TextBox { Header = "說明（選填）", Text = note, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxHeight = 140, MaxLength = 2000 };
				var errors = Copy(message, 12);
				var panel = new StackPanel { Spacing = 12 };
				var dialog = new ContentDialog
				{
					XamlRoot = root.XamlRoot,
					Title = "編輯案件引用",
					PrimaryButtonText = "儲存引用",
					CloseButtonText = "取消",
					MaxWidth = Math.Max(320, Math.Min(760, root.ActualWidth - 40)),
					Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(200, root.ActualHeight - 170), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
				};
				panel.Children.Add(Copy("各選一處原文，再用簡短名稱說明兩者的關係。只建立連結，不改寫原文件。", 12));
				void AddEndpoint(string role, string title, CaseReferenceAnchor? anchor)
				{
					panel.Children.Add(Copy($"{title}：{DescribeReferenceAnchor(anchor)}", 12));
					var pick = new Button { Content = $"修改{title}…" };
					// Both buttons are disabled before hiding, so a second click cannot fire while
					// the dialog closes. The chosen role is read after ShowAsync returns.
					pick.Click += async (_, _) =>
					{
						dialog.IsPrimaryButtonEnabled = false;
						dialog.IsSecondaryButtonEnabled = false;
						try
						{
							choice = role;
							message = "";
							dialog.Hide();
						}
						catch { message = "目前無法開啟這個引用端點。"; }
					};
					panel.Children.Add(pick);
				}
				// Save stays disabled while a write is running and whenever the trimmed name is
				// empty, so a name of only spaces cannot be saved.
				void UpdateReferenceDialogBusy() => dialog.IsPrimaryButtonEnabled = !saving && nameBox.Text.Trim().Length > 0;
				// The write answers with the saved journal; a stale revision fails in the worker.
				async Task WriteReferenceAsync(CaseReferenceCommand command) => await ReferenceRequest<CaseReferenceJournal>(project, command, lifetime.Token);
				AddEndpoint("from", "引用起點", from);
				AddEndpoint("to", "引用終點", to);
				panel.Children.Add(nameBox);
				panel.Children.Add(noteBox);
				panel.Children.Add(errors);
				nameBox.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = nameBox.Text.Trim().Length > 0;
				dialog.IsPrimaryButtonEnabled = nameBox.Text.Trim().Length > 0;
				dialog.PrimaryButtonClick += async (_, args) =>
				{
					// Cancel keeps the dialog open during the awaited write. It is hidden only
					// after the write succeeds, so a failure leaves the user's input on screen
					// with the error.
					args.Cancel = true;
					errors.Text = "正在驗證並寫入…";
					saving = true;
					UpdateReferenceDialogBusy();
					// On a revision conflict the catch below disables both buttons and sets
					// windowClosed, so after the dialog closes the loop ends and null is returned.
					// Other errors only re-enable saving for another try.
					try
					{
						await WriteReferenceAsync(new CaseReferenceCommand("update", revision, new CaseReference(id, nameBox.Text, noteBox.Text, from, to), null, null, workspaceTarget, tableSelection));
						saved = true;
						dialog.Hide();
					}
					catch (CaseReferenceConflictException c) { errors.Text = c.Message + "整個編輯視窗已關閉，請重開最新資料後再編輯。"; dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled = false; windowClosed = true; saving = false; }
					catch (Exception ex) { errors.Text = UiOperation.ErrorMessage(ex); saving = false; UpdateReferenceDialogBusy(); }
				};
				// Closing is cancelled while saving is set, so the cancel button or Escape cannot
				// abandon a write midway.
				dialog.Closing += (_, args) => { if (saving) args.Cancel = true; };
				await dialog.ShowAsync();
				// Name and note are kept from the closed dialog, so the next pass after picking an
				// endpoint shows what the user typed.
				name = nameBox.Text;
				note = noteBox.Text;
				if (saved) return id;
				if (choice is null) return null;
				try
				{
					// A null search result leaves both anchors unchanged, and the loop reopens the
					// dialog as it was.
					var selected = await OpenCaseSearch(project, choice == "from" ? "選擇引用起點" : "選擇引用終點");
					if (selected is not null)
					{
						// The worker turns the search result into an anchor with the "capture"
						// command. Any failure here becomes the message shown on the next pass
						// instead of ending the edit.
						var anchor = await ReferenceRequest<CaseReferenceAnchor>(project, new CaseReferenceCommand("capture", null, null, null, null, null, null), lifetime.Token, selected);
						if (choice == "from") from = anchor; else to = anchor;
						message = "";
					}
				}
				catch (Exception ex) { message = UiOperation.ErrorMessage(ex); }
			}
			return null;
		}

		/// <summary>
		/// Does nothing while the window is busy or no document is open. Throws when the open
		/// document's file extension is not .pdf.
		/// </summary>
		async Task EditOutline()
		{
			if (busy || job is null) return;
			var editor = new OutlineDialog { owner = this, document = job };
			if (!Path.GetExtension(editor.document.Source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("請先開啟 PDF。");
			editor.outlineStore = new DocumentOutlineStore(Path.Combine(store.Root, "Outlines"));
			// Drafts are looked up by the document fingerprint and its page count, under an
			// Outlines folder of the store root.
			editor.draft = editor.outlineStore.Load(editor.document.Fingerprint, editor.document.Pages.Count);
			editor.items = editor.draft.Entries;
			var loadMessage = "";
			// Revision 0 is taken as no saved draft, so the PDF's embedded bookmarks are offered
			// as the starting list instead.
			if (editor.draft.Revision == 0)
			{
				try
				{
					var request = new WorkerRequest("outline-read", editor.document.Source, 0, null, null, null, 1600, null, null, null,
						null, null, null, null, null, null, false, null, null, null,
						null, null, null, null, null, null, false, null, null, null,
						null, null, null, null, null, null, null, null, null, null,
						null, null, null, null, null, null, false, null, null, null,
						null, null, null, null, null, null, true, null, null, null,
						null, null, null, null, null, null, null, null, null, false);
					var embedded = await worker.Request<EmbeddedOutlineResult>(request, default, null, null, null);
					// A fingerprint mismatch means the file the worker read is not the one the
					// draft belongs to. The throw skips the assignment below, so items stay as the
					// loaded draft entries.
					if (embedded.Outline.Fingerprint != editor.draft.Fingerprint) throw new InvalidDataException("來源已變更。");
					editor.items = embedded.Outline.Entries;
					if (editor.items.Length != 0) loadMessage = "已讀入原有書籤，儲存後可繼續編輯。";
					// Both notes can apply: for example, 12 bookmarks read with 3 skipped gives
					// the read message followed by the skipped count of 3.
					if (embedded.Skipped > 0) loadMessage += $"略過 {embedded.Skipped} 個沒有有效內頁目的地或格式不支援的書籤。";
				}
				catch
				{
					// Any read failure leaves items as the draft entries and only changes the note
					// shown above the editor.
					loadMessage = "原有書籤無法讀取，仍可手動建立目錄。";
				}
			}
			// The dialog state is reset before it is shown: no candidates, no selection, no
			// pending work, and a fresh cancellation source whose token is stored on the editor.
			editor.candidates = Array.Empty<OutlineCandidate>();
			editor.updating = false;
			editor.working = false;
			editor.closed = false;
			editor.selected = null;
			editor.cancellation = new CancellationTokenSource();
			try
			{
				editor.token = editor.cancellation.Token;
				// Index 0 stands for the current outline and index 1 for the candidate start
				// points, whose panel starts collapsed. OnModeChanged is wired to this selection
				// below.
				editor.choice = new ComboBox { Items = { "目前目錄", "候選起點" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
				editor.list = new ListView { MaxHeight = 240, MinHeight = 130, SelectionMode = ListViewSelectionMode.Single };
				// Candidates allow multiple selection, so several can be added at once with the
				// add-checked button.
				editor.candidateList = new ListView { MaxHeight = 280, MinHeight = 130, SelectionMode = ListViewSelectionMode.Multiple };
				editor.title = new TextBox { Header = "目錄名稱", MaxLength = 200 };
				editor.page = new TextBox { Header = "頁碼", Width = 85 };
				editor.level = Copy("", 12);
				editor.note = Copy("目錄保存在本機。另存原文＋目錄不套用遮蔽，會排除已標記移除的頁面。" + loadMessage, 12);
				editor.error = Copy("", 12);
				editor.error.Foreground = Ink(170, SheetRows, SheetRows);
				editor.editPanel = new StackPanel { Spacing = 10 };
				editor.candidatePanel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
				var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
				var candidateActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
				editor.footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
				var pageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
				pageRow.Children.Add(editor.page);
				pageRow.Children.Add(editor.level);
				var content = new StackPanel { Spacing = 10 };
				content.Children.Add(editor.note);
				content.Children.Add(editor.choice);
				content.Children.Add(editor.editPanel);
				content.Children.Add(editor.candidatePanel);
				content.Children.Add(editor.error);
				content.Children.Add(editor.footer);
				editor.dialog = new ContentDialog
				{
					XamlRoot = root.XamlRoot,
					Title = "卷證目錄",
					Content = new ScrollViewer { Content = content, MaxHeight = Math.Max(240, root.ActualHeight - 210) },
					CloseButtonText = "取消"
				};
				editor.controls = new List<Control> { editor.choice, editor.list, editor.candidateList, editor.title, editor.page };
				editor.AddButton(actions, "新增", editor.Add);
				editor.AddButton(actions, "上移", editor.MoveUp);
				editor.AddButton(actions, "下移", editor.MoveDown);
				editor.AddButton(actions, "升一層", editor.Outdent);
				editor.AddButton(actions, "降一層", editor.Indent);
				editor.AddButton(actions, "刪除含子項", editor.Delete);
				editor.editPanel.Children.Add(editor.list);
				editor.editPanel.Children.Add(actions);
				editor.editPanel.Children.Add(editor.title);
				editor.editPanel.Children.Add(pageRow);
				editor.proposal = null;
				editor.inference = null;
				editor.previewPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
				editor.previewList = new ListView { MaxHeight = 250, SelectionMode = ListViewSelectionMode.None };
				editor.cancelInference = Button("取消 AI 整理", editor.CancelInference);
				editor.cancelInference.Visibility = Visibility.Collapsed;
				// Inserted right after the note at index 0, so the cancel button and the AI
				// preview sit above the mode box instead of at the end.
				content.Children.Insert(1, editor.cancelInference);
				content.Children.Insert(2, editor.previewPanel);
				editor.previewPanel.Children.Add(editor.previewList);
				var previewActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
				previewActions.Children.Add(Button("保留原層級", editor.RejectProposal));
				previewActions.Children.Add(Button("套用到草稿", editor.AcceptProposal));
				editor.previewPanel.Children.Add(previewActions);
				editor.AddButton(editor.editPanel, "AI 整理層級…", editor.InferLevels);
				editor.dialog.Closing += editor.Dialog_Closing;
				editor.AddButton(candidateActions, "尋找候選起點", editor.FindCandidates);
				editor.AddButton(candidateActions, "全選", editor.SelectAllCandidates);
				editor.AddButton(candidateActions, "清除選取", editor.ClearCandidates);
				editor.AddButton(candidateActions, "加入勾選", editor.AddCheckedCandidates);
				editor.candidatePanel.Children.Add(candidateActions);
				editor.candidatePanel.Children.Add(Copy("依標題規則提出建議，不會自動當成已確認的書籤。加入後可調整層級。", 12));
				editor.candidatePanel.Children.Add(editor.candidateList);
				editor.AddButton(editor.editPanel, "另存原文＋目錄", editor.SaveCopyWithOutline);
				editor.AddButton(editor.editPanel, "儲存供沙箱讀取", editor.SaveExchangeDraft);
				editor.AddButton(editor.footer, "儲存目錄", editor.Save);
				editor.AddButton(editor.footer, "儲存並前往", editor.SaveAndGo);
				editor.choice.SelectionChanged += editor.OnModeChanged;
				editor.list.SelectionChanged += editor.OnSelectionChanged;
				editor.dialog.Closed += editor.OnClosed;
				// Refresh is given the id of the first entry, or null when the outline is empty,
				// before the dialog is shown.
				editor.Refresh(editor.items.FirstOrDefault()?.Id);
				await editor.dialog.ShowAsync();
			}
			finally
			{
				// The cancellation source lives until the dialog closes and is disposed even if
				// building or showing the dialog throws.
				editor.cancellation.Dispose();
			}
		}
	}
}
