using Avalonia.Controls;

namespace FenneVel.Windows;

/// <summary>A settings row whose value text is set from outside (workspace, permission level).</summary>
internal sealed class ConfigValueRow
{
    public TextBlock Value { get; } = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    public void SetValue(string value) => Value.Text = value;
}
