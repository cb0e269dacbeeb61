/*
 * Builds a resizable window with the application icon and wraps the given content in a
 * ScrollViewer, so oversized editor content can scroll. The caller chooses how to show it.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow
{
    private static Window EditorDialog(string title, Avalonia.Controls.Control content, double width, double height)
    {
        ScrollViewer scroll = new() { Content = content };
        Window window = new()
        {
            Title = title,
            Width = width,
            Height = height,
            CanResize = true,
            Icon = FenneVel.Application.Windows.Icon.Load(),
            Content = scroll
        };
        return window;
    }
}
