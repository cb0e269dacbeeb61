/*
 * Opens a borderless, topmost chat window beside the pet that sends typed text to a connected
 * Agent and publishes each sent message as a user_message interaction. mcpInput holds the current
 * window, and opening a new one closes the old. PlaceDialog positions the window next to the
 * sprite. It runs again when the pet moves or its visibility, width or height changes. Those
 * handlers are removed when the window closes. The send button is enabled only while the Agent is
 * connected and the text is not blank.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FenneVel.Agent;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    /// <summary>
    ///     Opens the Linux MCP conversation panel beside the pet.
    /// </summary>
    private void OpenMcpInput()
    {
        // Does nothing once the window is closed, or when the Agent or MCP chat is disabled in
        // preferences.
        if (closed || !Preferences.AgentEnabled || !Preferences.McpChatEnabled)
        {
            return;
        }
        // The old window's Closed handler clears mcpInput only if it still refers to that window,
        // so the new one is not lost.
        mcpInput?.Close();
        TextBox text = new()
        {
            MinWidth = 270,
        };
        TextBlock status = new() { Foreground = new SolidColorBrush(Color.FromRgb(83, 93, 113)), FontSize = 12 };
        Button close = new() { Content = "关闭" };

        void Send()
        {
            // Blank text or a disconnected Agent is ignored. The text is cleared only when
            // SendUser reports success, otherwise it stays for another try.
            if (agent?.Connected != true || string.IsNullOrWhiteSpace(text.Text))
            {
                return;
            }
            if (agent.SendUser(text.Text))
            {
                PublishInteraction("user_message", new { message = text.Text });
                text.Text = "";
                status.Text = "已发送给 Agent";
                text.Focus();
            }
        }

        Button send = ActionButton("发送", Send);
        WrapPanel actions = new()
        {
            Children = { send, close }
        };
        Grid layout = new() { RowDefinitions = new("*,Auto"), ColumnDefinitions = new("*") };
        StackPanel controls = new()
        {
            Spacing = 10,
            Margin = new(16, 14, 16, 12),
            Children =
            {
                new TextBox
                {
                    // A read-only box lets the user copy the pipe name and the bridge command line
                    // that connects to it.
                    Text = $"连接：管道 {agentPipe}\n桥接：{Path.Combine(AppContext.BaseDirectory, "FenneVel.Bridge")} --pipe {agentPipe}",
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    Height = 84
                },
                new TextBlock { Text = "Ctrl+Enter 发送给正在运行的 Agent", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                status,
                text,
                actions,
            }
        };
        layout.Children.Add(controls);
        Window window = new()
        {
            Title = "MCP 对话框",
            Width = 354,
            Height = 420,
            Icon = Application.Windows.Icon.Load(),
            WindowDecorations = WindowDecorations.None,
            CanResize = false,
            ShowInTaskbar = false,
            Topmost = true,
            Content = layout
        };
        // Guards PlaceDialog against being re-entered while it is still running.
        bool positioning = false;

        void PlaceDialog()
        {
            // Calls for a window that has since been replaced are ignored.
            if (positioning || !ReferenceEquals(mcpInput, window))
            {
                return;
            }
            positioning = true;
            try
            {
                // The chat window hides while the pet is hidden, and shows again when the pet's
                // IsVisible change triggers PlaceDialog.
                if (!IsVisible)
                {
                    window.Hide();
                    return;
                }
                // The working area is in physical pixels. It falls back to the primary screen,
                // then to 1280x720.
                double scale = DesktopScaling;
                PixelRect workspace = Screens.ScreenFromWindow(this)?.WorkingArea
                    ?? Screens.Primary?.WorkingArea
                    ?? new PixelRect(0, 0, 1280, 720);
                // Width in device-independent units is the working-area width minus 16, kept
                // between 160 and 354. For example, a 300-pixel area at scale 2 gives 150 - 16 =
                // 134, which is raised to 160.
                window.Width = Math.Min(354, Math.Max(160, workspace.Width / scale - 16));
                int windowWidth = (int)Math.Ceiling(window.Width * scale);
                int windowHeight = (int)Math.Ceiling(window.Height * scale);
                int margin = (int)(8 * scale);
                // By default the window's right edge sits a margin left of the point 208/360
                // across the sprite. For example, with SpriteSize 360, scale 1, pet X 1000 and
                // width 354: 1000 + 208 - 354 - 8 = 846.
                int wantedX = Position.X + (int)(SpriteSize * 208 / 360.0 * scale) - windowWidth - margin;
                if (wantedX < workspace.X + margin)
                {
                    // Fall back to the right side of the pet when the left side has no room.
                    wantedX = Position.X + (int)(SpriteSize * 428 / 360.0 * scale) + margin;
                }
                // The window's bottom lines up with the point 336/360 down the sprite.
                int wantedY = Position.Y + (int)(SpriteSize * 336 / 360.0 * scale) - windowHeight;
                // Keeps the window inside the working area with the margin. Math.Max keeps the
                // upper bound at least the lower one, so Clamp never gets an inverted range when
                // the window is larger than the area.
                window.Position = new(
                    Math.Clamp(wantedX, workspace.X + margin, Math.Max(workspace.X + margin, workspace.Right - windowWidth - margin)),
                    Math.Clamp(wantedY, workspace.Y + margin, Math.Max(workspace.Y + margin, workspace.Bottom - windowHeight - margin)));
                if (!window.IsVisible)
                {
                    window.Show(this);
                }
            }
            finally
            {
                positioning = false;
            }
        }

        // The handlers are kept in variables so Closed can unsubscribe exactly these instances.
        EventHandler<PixelPointEventArgs> moved = (_, _) => PlaceDialog();
        EventHandler<AvaloniaPropertyChangedEventArgs> changed =
            (_, eventArgs) =>
            {
                if (eventArgs.Property == IsVisibleProperty || eventArgs.Property == Layoutable.WidthProperty || eventArgs.Property == Layoutable.HeightProperty)
                {
                    PlaceDialog();
                }
            };
        // Detaches from the pet's events so a closed window is no longer placed or kept alive by
        // them.
        window.Closed += (_, _) =>
        {
            PositionChanged -= moved;
            PropertyChanged -= changed;
            if (ReferenceEquals(mcpInput, window))
            {
                mcpInput = null;
            }
        };
        close.Click += (_, _) => window.Close();

        PositionChanged += moved;
        PropertyChanged += changed;
        window.Opened += (_, _) =>
        {
            // Preferences are checked again on open, since they may have changed after the checks
            // at the top.
            if (!Preferences.AgentEnabled || !Preferences.McpChatEnabled)
            {
                window.Close();
                return;
            }
            PlaceDialog();
            send.IsEnabled = agent?.Connected == true && !string.IsNullOrWhiteSpace(text.Text);
            if (agent?.Connected != true)
            {
                status.Text = agent?.Status ?? "Agent 尚未连接";
            }
            else if (status.Text != "已发送给 Agent")
            {
                // A "sent" message is kept; otherwise the status shows whether the Agent is busy.
                status.Text = agent.Busy ? "Agent 正在处理…" : "Ctrl+Enter 发送";
            }
        };
        window.Activated += (_, _) =>
        {
            text.Focus();
            send.IsEnabled = agent?.Connected == true && !string.IsNullOrWhiteSpace(text.Text);
        };
        text.KeyDown += (_, eventArgs) =>
        {
            // Escape closes and Ctrl+Enter sends. Both mark the key as handled so the text box
            // does not also process it.
            if (eventArgs.Key == Key.Escape)
            {
                eventArgs.Handled = true;
                window.Close();
            }
            else if (eventArgs.Key == Key.Enter && eventArgs.KeyModifiers == KeyModifiers.Control)
            {
                eventArgs.Handled = true;
                Send();
            }
        };
        text.TextChanged += (_, _) => send.IsEnabled = agent?.Connected == true && !string.IsNullOrWhiteSpace(text.Text);
        // Assigned before Show, so the ReferenceEquals check in PlaceDialog passes when Opened
        // fires.
        mcpInput = window;
        window.Show(this);
        text.Focus();
    }
}
