/*
 * A nested helper that drives the workspace section of the settings window. It creates a new
 * workspace folder, switches to an existing one, opens the current folder with xdg-open, and
 * refreshes the path label and button state. Run runs one workspace operation at a time through
 * the operating flag. It disables the buttons while the operation runs, ignores cancellation and
 * reports other failures through AgentError. The pet window and the two controls are fixed at
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using FenneVel.Agent;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    private sealed class WorkspacePanel
    {
        private readonly LinuxPetWindow pet;
        private readonly TextBlock path;
        private readonly WrapPanel buttons;
        private bool operating;

        public WorkspacePanel(LinuxPetWindow current, TextBlock pathText, WrapPanel workspaceButtons)
        {
            pet = current;
            path = pathText;
            buttons = workspaceButtons;
        }

        public void OpenCreateWorkspace()
        {
            AgentCoordinator? current = pet.agent;
            if (current is null || pet.settings is null)
            {
                return;
            }
            // The default location is the parent of the current workspace, or the user profile
            // when it has no parent.
            string parent = Directory.GetParent(current.Workspaces.Current)?.FullName
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            StackPanel panel = new() { Spacing = 12 };
            panel.Children.Add(Paragraph("创建独立文件夹，并将鱼鱼切换到这里工作。"));
            TextBox name = new() { Text = "新工作区", PlaceholderText = "文件夹名称" };
            panel.Children.Add(name);
            TextBlock pathText = Paragraph(parent);
            panel.Children.Add(pathText);
            Window dialog = Dialog("新建工作区", panel, 650, 440);
            panel.Children.Add(ActionButton("选择位置", async () =>
            {
                string? selected = await SelectAgentFolder(pet.settings!, "选择新工作区位置", parent);
                if (selected is not null)
                {
                    parent = selected;
                    pathText.Text = parent;
                }
            })!);
            WrapPanel actions = new();
            panel.Children.Add(actions);
            // Run ignores the click while another operation is running. The dialog closes only
            // after creation succeeds, through its dispatcher, since the continuation may not be
            // on the UI thread. A failure leaves it open.
            actions.Children.Add(ActionButton("创建并打开", () => _ = Run(async () =>
            {
                await current.CreateWorkspace(parent, name.Text ?? "");
                dialog.Dispatcher.Invoke(dialog.Close);
            })!)!);
            actions.Children.Add(ActionButton("取消", dialog.Close)!);
            dialog.Show(pet.settings);
        }

        /// <summary>
        /// async void, so exceptions from the folder picker are not caught here. Switching goes
        /// through Run, which reports its own failures.
        /// </summary>
        public async void OpenWorkspace()
        {
            AgentCoordinator? current = pet.agent;
            if (current is null || pet.settings is null)
            {
                return;
            }
            string? selected = await SelectAgentFolder(pet.settings, "选择已有工作区", current.Workspaces.Current);
            if (selected is not null)
            {
                await Run(() => current.SwitchWorkspaceAsync(selected));
            }
        }

        public void OpenCurrentFolder()
        {
            try
            {
                if (pet.agent is not null)
                {
                    // The folder is created if needed, then passed to xdg-open as a single
                    // argument. The process handle is disposed straight away without waiting.
                    pet.agent.Workspaces.EnsureCurrent();
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open")
                    {
                        ArgumentList = { pet.agent.Workspaces.Current }
                    })?.Dispose();
                }
            }
            catch (Exception error)
            {
                pet.AgentError("无法打开文件夹", error);
            }
        }

        /// <summary>
        /// Returns without running the action if one is already in progress. Refresh runs before
        /// and after, so the buttons stay disabled for the whole operation.
        /// </summary>
        public async Task Run(Func<Task> action)
        {
            if (operating)
            {
                return;
            }
            operating = true;
            Refresh();
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                pet.AgentError("Agent 工作区操作失败", error);
            }
            finally
            {
                operating = false;
                Refresh();
            }
        }

        public void Refresh()
        {
            path.Text = pet.agent?.Workspaces.Current ?? "连接后准备默认工作区。";
            // Buttons are disabled with no agent, during an operation here, or while the agent
            // itself is changing workspace.
            buttons.IsEnabled = pet.agent is not null && !operating && !pet.agent.ChangingWorkspace;
        }
    }
}
