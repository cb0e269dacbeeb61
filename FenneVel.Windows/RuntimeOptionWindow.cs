using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneVel.Windows;

/// <summary>Small prompt that confirms a number proposed by the harness.</summary>
internal static class RuntimeOptionWindow
{
    /// <summary>Returns the confirmed value as text, or null when the prompt is dismissed.</summary>
    public static async Task<string?> AskNumberAsync(Window owner, string title, string[] lines, int proposed)
    {
        StackPanel panel = new() { Spacing = 10, Margin = new Thickness(24) };
        foreach (string line in lines)
            panel.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
        NumericUpDown number = new() { Value = proposed, Increment = 1, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
        panel.Children.Add(number);
        Window window = new()
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            FontFamily = new FontFamily("Noto Sans CJK SC"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        Button accept = new() { Content = "确定" }, cancel = new() { Content = "取消" };
        // A cleared box has no value, so it confirms nothing.
        accept.Click += (_, _) => window.Close(number.Value is decimal value ? ((int)decimal.Round(value)).ToString() : null);
        cancel.Click += (_, _) => window.Close(null);
        panel.Children.Add(new WrapPanel { Children = { accept, cancel } });
        return await window.ShowDialog<string?>(owner);
    }
}
