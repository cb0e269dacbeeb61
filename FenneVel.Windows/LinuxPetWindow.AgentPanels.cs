using System.Text;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Diagnostics;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow : Window
{
    private sealed class WorkspaceOperations
    {
        public LinuxPetWindow owner = null!;
        public bool operating;

        internal async void ClearCurrentWorkspace()
        {
            if (owner.agent is null) return;
            var current = owner.agent;
            // Path is read before the confirmation, so ValidateClear and ClearWorkspace both act
            // on the workspace named in the prompt even if Current changes while the dialog is
            // open.
            string expected = current.Workspaces.Current;
            await Run(async () =>
            {
                current.Workspaces.ValidateClear(expected);
                if (!await owner.Confirm("清空工作区", $"将删除以下工作区内的全部文件和子文件夹：\n\n{expected}\n\n清空后重新开始鱼鱼对话，并重新准备默认操作技能与人设。", "清空", default, "取消")) return;
                await current.ClearWorkspaceAsync();
            });
        }

        internal async Task Run(Func<Task> action)
        {
            // A call made while another action is running is dropped, not queued. The flag is
            // reset in finally, so a failed action cannot lock out later ones.
            if (operating) return;
            operating = true;
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { owner.AgentError("工作区操作失败", ex); }
            finally { operating = false; }
        }
    }

    private sealed class NewWorkspaceDialog
    {
        public Window dialog = null!;
        public string parent = "";
        public TextBlock pathText = null!;
        public AgentCoordinator current = null!;
        public TextBox name = null!;
        public WorkspaceOperations operations = null!;

        internal async void ChooseFolder()
        {
            string? selected = await SelectAgentFolder(dialog, "选择新工作区的存放位置", parent);
            if (selected is not null) { parent = selected; pathText.Text = parent; }
        }

        internal async void Create()
        {
            await operations.Run(async () =>
            {
                await current.CreateWorkspace(parent, name.Text ?? "");
                // Closes only after CreateWorkspace succeeds. On failure the error is reported and
                // the dialog stays open.
                dialog.Close();
            });
        }
    }

    private sealed class AgentConfigurationRows
    {
        public bool applying;
        public StackPanel rows = null!;
        public LinuxPetWindow owner = null!;
        public int revision;
        public Action? refresh;
        public AgentCoordinator? rendered;

        internal async Task Apply(AgentCoordinator current, string id, string value)
        {
            if (applying) return;
            applying = true;
            rows.IsEnabled = false;
            try { await current.SetSessionControlsAsync(new() { [id] = value }, false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { owner.AgentError("Agent 配置未更改", ex); }
            finally
            {
                applying = false;
                // -1 makes the next Refresh see a mismatch and rebuild, so a checkbox or selector
                // left showing a value that failed to apply is reset from the coordinator.
                revision = -1;
                refresh?.Invoke();
            }
        }

        internal void Refresh()
        {
            var current = owner.agent;
            // Enabled state is recomputed on every call, even when the rows are not rebuilt. When
            // current is null, the && stops before Busy is read.
            rows.IsEnabled = !applying && (current?.Connected ?? false) && !current.Busy && !current.ChangingWorkspace;
            // No rebuild while applying, because that would replace the control whose handler is
            // still awaiting. Apply's finally refreshes once applying is cleared.
            if (applying || rendered == current && revision == (current?.Configuration.Revision ?? 0)) return;
            rendered = current;
            revision = current?.Configuration.Revision ?? 0;
            rows.Children.Clear();
            AgentConfigOption[] options = current?.Configuration.Options ?? Array.Empty<AgentConfigOption>();
            if (options.Length == 0)
            {
                rows.Children.Add(Paragraph(current?.Connected ?? false ? "模型、权限和工作模式由 Harness 配置；此连接尚未提供可调整的选项。" : "连接后显示 Agent 提供的模型、权限和思考选项。"));
                return;
            }
            // Options is non-empty only when current is non-null, so the ! holds here.
            if (!options.Any(Helpers.Instance.IsModelOption)) rows.Children.Add(Paragraph("当前模型：" + current!.CurrentModel));
            foreach (AgentConfigOption option in options)
            {
                string prefix = option.Category switch
                {
                    "model" => "模型 · ",
                    "mode" => "权限／工作模式 · ",
                    "thought_level" => "思考深度 · ",
                    _ => ""
                };
                rows.Children.Add(Paragraph(prefix + option.Name));
                if (option.Description.Length > 0) rows.Children.Add(Paragraph(option.Description));
                // An empty Method means the option cannot be set from here, so it is shown
                // read-only.
                if (option.Method.Length == 0)
                {
                    rows.Children.Add(Paragraph(option.CurrentValue + " · 由 Harness 配置"));
                }
                else if (option.Type == "boolean")
                {
                    var toggle = new CheckBox { Content = option.Name, IsChecked = option.CurrentValue == "true" };
                    toggle.Click += async (_, _) => await Apply(current!, option.Id, toggle.IsChecked.GetValueOrDefault() ? "true" : "false");
                    rows.Children.Add(toggle);
                }
                else
                {
                    var selector = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                    List<ComboBoxItem> items = option.Choices.Select(Helpers.Instance.ToChoiceItem).ToList();
                    ComboBoxItem? selected = items.FirstOrDefault(item => (string?)item.Tag == option.CurrentValue);
                    // If the current value is not among the choices, a disabled item shows it so
                    // the selector is not blank and the value cannot be picked again.
                    if (selected is null)
                    {
                        selected = new ComboBoxItem
                        {
                            Content = option.CurrentValue.Length > 0 ? option.CurrentValue : "由 Harness 配置",
                            Tag = option.CurrentValue,
                            IsEnabled = false
                        };
                        items.Add(selected);
                    }
                    selector.ItemsSource = items;
                    selector.SelectedItem = selected;
                    // Attached after SelectedItem is set, so the initial selection does not
                    // trigger Apply.
                    selector.SelectionChanged += async (_, _) =>
                    {
                        if (selector.SelectedItem is ComboBoxItem item && item.Tag is string value && value != option.CurrentValue)
                            await Apply(current!, option.Id, value);
                    };
                    rows.Children.Add(selector);
                }
            }
        }
    }

    private sealed class DiagnosticLogView
    {
        public LinuxPetWindow owner = null!;
        public long revision;
        public TextBox console = null!;
        public CheckBox follow = null!;
        public TextBlock count = null!;

        internal async void SaveLog()
        {
            if (owner.settings is null) return;
            try
            {
                IStorageProvider storage = owner.settings.StorageProvider;
                var options = new FilePickerSaveOptions
                {
                    Title = "保存排障日志",
                    SuggestedFileName = $"FenneVel-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                    DefaultExtension = "txt",
                    FileTypeChoices = [new FilePickerFileType("文本文件") { Patterns = ["*.txt"] }]
                };
                IStorageFile? file = await storage.SaveFilePickerAsync(options);
                if (file is null) return;
                await using Stream stream = await file.OpenWriteAsync();
                // Truncates an existing file so a shorter export leaves none of the old tail.
                if (stream.CanSeek) stream.SetLength(0);
                // true writes a UTF-8 byte order mark.
                await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
                await writer.WriteAsync(DiagnosticLog.ExportText());
                await writer.FlushAsync();
                DiagnosticLog.Write(DiagnosticEvent.LogExported);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(DiagnosticEvent.LogExportFailed, exception: ex);
            }
        }

        internal void RefreshLog()
        {
            // The text is rebuilt only when the log revision moved, which keeps each timer tick
            // cheap.
            if (revision == DiagnosticLog.Revision) return;
            revision = DiagnosticLog.Revision;
            DiagnosticEntry[] entries = DiagnosticLog.Snapshot();
            console.Text = string.Join(Environment.NewLine, entries.Select(entry => entry.ToString()));
            if (follow.IsChecked.GetValueOrDefault()) console.CaretIndex = console.Text.Length;
            count.Text = $"{entries.Length} / {DiagnosticLog.Capacity} 条 · INFO / WARN · 自动刷新";
        }

        internal void OnRefreshTick(object? sender, EventArgs e) => RefreshLog();
    }

    private async Task TriggerLocalSpeech(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Preferences.AgentEnabled || AgentDailyActive)
            throw new InvalidOperationException("本地吐字需要连接 Agent 并关闭 AgentDailySpeech。");
        if (!Preferences.ModelEnabled || !brain.ModelAvailable || !brain.CanRunOnCurrentPower)
            throw new InvalidOperationException("本地模型未启用、尚未安装或已按供电设置暂停。");
        if (generating || closed || phase == "Exit" || modelInstalling || hidden || fullscreenHidden)
            throw new InvalidOperationException("鱼鱼当前忙碌或隐藏，请稍后再触发本地吐字。");
        using CancellationTokenRegistration registration = token.Register(() => Dispatcher.UIThread.Post(() =>
        {
            // Posted to the UI thread, since the token may fire on another thread.
            speechVersion++;
            brain.CancelGeneration();
        }));
        await Speak(false, true);
        // If cancellation came while Speak was running, the caller gets cancellation instead of
        // success.
        token.ThrowIfCancellationRequested();
    }
}
