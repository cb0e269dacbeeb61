/*
 * Provides the Agent-facing parts of the pet window: importing a GGUF model, the tray menu, the
 * workspace and permission labels, and dialogs that answer Agent permission requests. Download
 * builds a dialog with one button per model source. Each button runs DownloadSelection, which
 * opens the source page, lets the user pick a local file, then hashes and imports it. The shared
 * downloading flag blocks a second import, and closing the dialog mid-import cancels the shared
 * cancel token. Permission turns a dialog into an awaitable task that resolves with the chosen
 * option id, or null.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Deployment;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    /// <summary>
    /// Returns at once if an import is already running, so a second dialog cannot start another
    /// one.
    /// </summary>
    private async void Download(DeploymentRequired required)
    {
        if (downloading)
        {
            return;
        }
        StackPanel panel = new() { Spacing = 12 };
        TextBlock status = new() { Text = required.Message, TextWrapping = TextWrapping.Wrap };
        Window dialog = Dialog("安装模型", panel, 560, 320);
        panel.Children.Add(status);
        // Each source gets a button labelled with its page, or with its description when the page
        // is null.
        foreach (ModelSource source in required.ModelSources)
        {
            Button button = ActionButton(source.Page ?? source.Description, async () =>
            {
                await DownloadSelection(source, status, dialog);
            });
            panel.Children.Add(button);
        }
        panel.Children.Add(ActionButton("取消", dialog.Close));
        // Closing the dialog while an import runs cancels the shared token, unless the window
        // itself is already closed. Hash, Confirm and Import in DownloadSelection observe that
        // cancellation.
        dialog.Closed += (_, _) => { if (!closed && downloading) cancel.Cancel(); };
        // The dialog is owned by the settings window when one exists, otherwise by the pet window.
        dialog.Show(settings ?? this);
    }

    private async Task DownloadSelection(ModelSource selected, TextBlock status, Window dialog)
    {
        if (downloading || dialogClosed || closeRequested)
        {
            return;
        }
        // The source page opens first so the user can download the file there, and the status text
        // names the models folder under the current directory.
        OpenUrl(selected.Page);
        status.Text = $"请将模型放入：{Path.Combine(Environment.CurrentDirectory, "models")}\n然后选择已下载的 GGUF 模型文件。";
        IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files = await dialog.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "选择 GGUF 模型",
            AllowMultiple = false,
            FileTypeFilter = [new("GGUF 模型") { Patterns = ["*.gguf"] }]
        });
        // Checked again after the await because the dialog or the window may have closed while the
        // picker was open.
        if (files.Count == 0 || dialogClosed || closeRequested)
        {
            return;
        }
        // Items with no local path give null and get the same message as files that are not GGUF.
        string? imported = files[0].TryGetLocalPath();
        if (imported is null || !ModelStore.IsGguf(imported))
        {
            status.Text = "请选择有效的 GGUF 模型文件。";
            return;
        }
        // The flag is set only after a valid file is chosen, so a cancelled picker never leaves
        // imports blocked.
        downloading = true;
        WorkspaceChrome();
        try
        {
            status.Text = "正在校验模型文件…";
            string hash = await ModelStore.Hash(imported, cancel.Token);
            // A hash that is not the expected one does not block the import. The user may confirm
            // it, and declining returns through finally, which still clears the flag.
            if (!ModelStore.Expected(hash)
                && !await Confirm("使用此模型", "这不是本软件期待的模型，您可以尝试使用，但稳定性无法保证", "继续使用", cancel.Token, "取消"))
            {
                return;
            }
            await ModelStore.Import(Environment.CurrentDirectory, imported, hash, cancel.Token);
            // The brain rechecks which models are available before the dialog closes.
            brain.RefreshModelAvailability();
            dialog.Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Other failures are shown in the status text and the dialog stays open, so another
            // source can be tried.
            status.Text = error.Message;
        }
        finally
        {
            downloading = false;
            WorkspaceChrome();
            // If the window was asked to close during the import, the dialog is closed here once
            // the import has ended.
            if (closeRequested && !dialogClosed)
            {
                dialog.Close();
            }
        }
    }

    private void CreateTray()
    {
        NativeMenu menu = new();
        // A local helper that wires the click to the action and appends the item to the menu.
        NativeMenuItem AddItem(string title, Action action)
        {
            NativeMenuItem item = new(title);
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }

        // Both items call Speak and differ only in the first flag.
        NativeMenuItem weather = AddItem("查询天气", async () => await Speak(false, false));
        NativeMenuItem speech = AddItem("说话", async () => await Speak(true, false));

        NativeMenu.SetMenu(tray, menu);
        tray.Clicked += (_, _) => RestorePet();
        // Re-evaluated each time the menu opens, so both items are disabled while Puppet is set.
        menu.Opening += (_, _) => weather.IsEnabled = speech.IsEnabled = !Puppet;
        tray.IsVisible = true;

        // The two-second timer is stopped, and the tray icon disposed, when the window closes.
        DispatcherTimer status = new() { Interval = TimeSpan.FromSeconds(2) };
        status.Start();
        Closed += (_, _) =>
        {
            status.Stop();
            tray.Dispose();
        };
    }

    private static TextBlock AgentParagraph(string text) => new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap
    };

    private void WorkspaceChrome()
    {
        // Both setters are null-conditional, so this does nothing for controls not yet built, and
        // it shows placeholder text while there is no agent.
        ConfigWorkspace?.SetValue(agent?.Workspaces.Current ?? "尚未建立工作区");
        ConfigPermission?.SetValue(agent?.Permission.Level() ?? "连接后读取工作区权限");
    }

    /// <summary>
    ///     Presents Agent permission and authentication requests in a dialog, owned by the
    ///     settings window when it is visible.
    /// </summary>
    private async Task<string?> Permission(AgentPermission request, CancellationToken token)
    {
        // Returns null without showing anything when the window is closed, the Agent is disabled,
        // or the token is already cancelled.
        if (closed || !Preferences.AgentEnabled || token.IsCancellationRequested)
        {
            return null;
        }
        StackPanel panel = new() { Spacing = 12 };
        // A title longer than 80 characters, or one starting with '{', is replaced by a generic
        // title.
        string title = request.Title.Length > 80 || request.Title.StartsWith('{')
            ? "Agent 请求执行操作"
            : request.Title;
        panel.Children.Add(new TextBlock { Text = title, FontSize = 22, TextWrapping = TextWrapping.Wrap });
        // Only the first 8000 characters of the detail are shown, inside a scroll area capped at
        // 280 high.
        panel.Children.Add(new ScrollViewer
        {
            Content = Paragraph(request.Detail.Length > 8000 ? request.Detail[..8000] : request.Detail),
            MaxHeight = 280,
        });
        Window window = Dialog(request.Kind == "authentication" ? "Agent 登录认证" : "Agent 请求权限", panel, 700, 500);
        WrapPanel actions = new();
        panel.Children.Add(actions);
        string? selected = null;
        // Continuations run asynchronously, so the awaiting caller does not resume inline inside
        // the Closed handler.
        TaskCompletionSource<string?> complete = new(TaskCreationOptions.RunContinuationsAsynchronously);
        foreach (AgentPermissionOption option in request.Options)
        {
            actions.Children.Add(ActionButton(option.Name, () =>
            {
                // An option button records its id and then closes the window. Cancel closes
                // without recording one, so the result is null.
                selected = option.Id;
                window.Close();
            }));
        }
        actions.Children.Add(ActionButton("取消", window.Close));
        // Closed is the only place the task completes, and a cancelled token forces null even if
        // an option was picked.
        window.Closed += (_, _) => complete.TrySetResult(token.IsCancellationRequested ? null : selected);
        using CancellationTokenRegistration cancellation = token.Register(() => Dispatcher.UIThread.Post(window.Close));
        if (settings?.IsVisible == true)
        {
            window.Show(settings);
        }
        else
        {
            window.Show();
        }
        return await complete.Task;
    }
}
