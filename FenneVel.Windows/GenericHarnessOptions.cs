using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FenneVel.Agent;

namespace FenneVel.Windows;

/// <summary>Handle of a rendered options panel: the control to show and what the user is doing in it.</summary>
internal sealed class BuildPanel(Avalonia.Controls.Control panel, RadioButton[]? choices = null)
{
    public Avalonia.Controls.Control Panel { get; } = panel;
    internal RadioButton[] Choices { get; } = choices ?? [];
    /// <summary>A change is being confirmed or applied.</summary>
    internal bool Applying { get; set; }
}

/// <summary>The agent page's session options (model, mode, …) and permission texts for any harness.</summary>
internal static class GenericHarnessOptions
{
    /// <summary>True while the user has a selector open or a change in flight, so a rebuild would cut it off.</summary>
    public static bool HasOpenEdit(BuildPanel panel, Controls children) =>
        panel.Applying || children.OfType<ComboBox>().Any(combo => combo.IsDropDownOpen);

    public static bool HasPersistenceAction(BuildPanel? panel) => panel is { Choices.Length: > 0 };

    /// <summary>The first choice keeps the values for later sessions of this harness; the second only for this one.</summary>
    public static bool PersistenceSelection(BuildPanel panel) => panel.Choices.Length > 0 && panel.Choices[0].IsChecked == true;

    /// <summary>The status line of puppet mode: a failure, the fallback while a turn runs, else the test status.</summary>
    public static string ModelState(AgentCoordinator agent, string? fallback) =>
        agent.LastRequestFailed ? "Agent 请求失败：" + agent.LastError : agent.Busy ? fallback ?? "" : agent.TestStatus;

    /// <summary>What a permission or work mode lets the harness do.</summary>
    public static string PermissionIntroduction(string level) => level switch
    {
        "default" or "ask" => "Agent 在执行修改或命令前逐项请求确认。",
        "acceptEdits" or "autoEdit" or "auto_edit" or "auto" => "Agent 自动修改工作区内的文件，其余操作仍请求确认。",
        "plan" or "read-only" or "readonly" => "Agent 只读取和规划，不修改文件。",
        "bypassPermissions" or "yolo" or "full-access" or "dontAsk" => "Agent 不经确认执行所有操作。",
        _ => $"Agent 按“{level}”模式工作。"
    };

    /// <summary>The body of the permission dialog.</summary>
    public static string PermissionText(AgentPermission request, string? newValue)
    {
        List<string> parts = [request.Title.Length > 0 ? request.Title : "Agent 请求执行操作"];
        if (request.Detail.Length > 0) parts.Add(request.Detail.Length > 8000 ? request.Detail[..8000] : request.Detail);
        if (request.ProposedValue is not null) parts.Add($"当前值：{request.CurrentValue ?? "未知"}\n调整为：{newValue ?? "未知"}");
        if (!string.IsNullOrEmpty(request.Reason)) parts.Add("原因：" + request.Reason);
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Fills children with one row per session option. A change goes to apply as {option id: value};
    /// afterwards the control shows the option's actual value again (a refused or failed change is undone).
    /// </summary>
    public static BuildPanel? Render(SessionControls? controls, Controls children, Func<Dictionary<string, string>, Task> apply)
    {
        if (controls is null) return null;
        children.Clear();
        StackPanel host = new();
        BuildPanel rendered = new(host);
        SessionOption[] options = controls.Options.ToArray();
        if (options.Length == 0)
        {
            children.Add(Text("连接后显示 Harness 提供的模型、权限和工作模式选项。"));
            return rendered;
        }
        TextBlock error = Text("");
        error.Foreground = Brushes.IndianRed;
        error.IsVisible = false;
        foreach (SessionOption option in options)
        {
            AgentConfigOption config = option.Option;
            string prefix = config.Category switch { "model" => "模型 · ", "mode" => "权限／工作模式 · ", "thought_level" => "思考深度 · ", _ => "" };
            children.Add(Text(prefix + config.Name));
            if (config.Method.Length == 0)
            {
                children.Add(Text(option.Value + " · 由 Harness 配置"));
                continue;
            }
            bool syncing = false;
            string Current() => controls.Options.FirstOrDefault(o => o.Key == option.Key)?.Value ?? option.Value;
            async Task Change(string value, Action<string> show)
            {
                rendered.Applying = true;
                error.IsVisible = false;
                try { await apply(new Dictionary<string, string> { [option.Key] = value }); }
                catch (Exception failure)
                {
                    error.Text = "选项未更改：" + failure.Message;
                    error.IsVisible = true;
                }
                finally
                {
                    rendered.Applying = false;
                    syncing = true;
                    show(Current());
                    syncing = false;
                }
            }
            if (config.Type == "boolean")
            {
                CheckBox toggle = new() { Content = config.Name, IsChecked = option.Value == "true" };
                toggle.IsCheckedChanged += async (_, _) =>
                {
                    if (!syncing) await Change(toggle.IsChecked == true ? "true" : "false", value => toggle.IsChecked = value == "true");
                };
                children.Add(toggle);
                continue;
            }
            List<ComboBoxItem> items = config.Choices.Select(choice =>
            {
                ComboBoxItem item = new() { Content = (choice.Group.Length > 0 ? choice.Group + " · " : "") + choice.Name, Tag = choice.Value };
                if (choice.Description.Length > 0) ToolTip.SetTip(item, choice.Description);
                return item;
            }).ToList();
            // A current value outside the choices is shown as a disabled entry.
            if (!items.Any(item => (string?)item.Tag == option.Value))
                items.Add(new ComboBoxItem { Content = option.Value.Length > 0 ? option.Value : "由 Harness 配置", Tag = option.Value, IsEnabled = false });
            ComboBox selector = new() { ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch };
            void Select(string value) => selector.SelectedItem = items.FirstOrDefault(item => (string?)item.Tag == value);
            Select(option.Value);
            selector.SelectionChanged += async (_, _) =>
            {
                if (!syncing && selector.SelectedItem is ComboBoxItem { Tag: string value } && value != Current())
                    await Change(value, Select);
            };
            children.Add(selector);
        }
        children.Add(error);
        return rendered;
    }

    /// <summary>The confirmation's body: texts, the current value of options, and the choice of how long a change lasts.</summary>
    public static BuildPanel? RenderIntroduction(string title, object[] items, string[] persistenceChoices)
    {
        StackPanel panel = new() { Spacing = 8 };
        foreach (object item in items)
        {
            if (item is SessionOption option)
                panel.Children.Add(Text($"当前{option.Option.Name}：" + (option.Option.Choices.FirstOrDefault(c => c.Value == option.Value)?.Name ?? option.Value)));
            else if (item is string text && text.Length > 0)
                panel.Children.Add(Text(text));
        }
        string group = title + "-" + Guid.NewGuid().ToString("N");
        RadioButton[] choices = persistenceChoices.Select((choice, index) => new RadioButton { Content = choice, GroupName = group, IsChecked = index == 0 }).ToArray();
        foreach (RadioButton choice in choices) panel.Children.Add(choice);
        return new BuildPanel(panel, choices);
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4), Foreground = Brushes.SlateGray };
}
