/*
 * Builds the settings pages of the pet window as controls in the shared body panel, one method per
 * page. Each page writes a heading and then adds controls through Toggle, SliderText and
 * SelectBox. Their change handlers pass the new value to a callback that updates Preferences or
 * reschedules work, then call Save. RefreshPage reruns whichever page builder selectedPage points
 * at. The model page also builds a cascading weather region picker: a country box over three level
 * boxes filled from CompanionRegions, with a shared changing flag that mutes their handlers while
 * the code refills them.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FenneVel.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Threading;
using FenneVel.Deployment;
using FenneVel.Control;
using FenneVel.Agent;
using SkiaSharp;

namespace FenneVel.Windows;
#pragma warning disable CA1416
sealed partial class LinuxPetWindow : Window
{
    /// <summary>
    /// Reruns the current page builder and restores the scroll offset captured before it, so a
    /// refresh leaves the view where the user had scrolled.
    /// </summary>
    void RefreshPage()
    {
        Vector saved = scroll.Offset;
        selectedPage();
        scroll.Offset = saved;
    }
    void OpenLogPage()
    {
        Heading("日志控制台");
        disposeLogConsole = BuildLogConsole(body);
    }
    void DisplayPage()
    {
        Heading("桌宠与显示");
        // The slider works in percent while Scale holds a fraction, so 150 on the slider stores
        // 1.5. A step of 5 snaps values to 50, 55, 60 and so on. Rescale and Clamp then run
        // against the new size.
        SliderText("桌宠大小（%）", Preferences.Scale * 100, 50, 200, value => { Preferences.Scale = value / 100; Rescale(); Clamp(null); }, 5);
        SliderText("文字气泡大小（%）", Preferences.BubbleScale * 100, 50, 200, value => { Preferences.BubbleScale = value / 100; MoveBubble(); }, 5);
        Toggle("开机启动", StartupEnabled, SetStartup);
        Toggle("全屏时自动隐藏桌宠", Preferences.HideOnFullscreen, value => { Preferences.HideOnFullscreen = value; ApplySettings(null); });
        SelectBox("气泡驻留时间", CompanionPreferences.BubbleDurationLabels, Preferences.BubbleDurationIndex, value => { Preferences.BubbleDurationIndex = value; ResetDwell(); });
    }
    void ModelPage()
    {
        Heading("模型与信息");
        Toggle("启用本地大模型", Preferences.ModelEnabled, value => { Preferences.ModelEnabled = value; ApplySettings(null); });
        Toggle("使用 GPU 加速", Preferences.GpuEnabled, value => { Preferences.GpuEnabled = value; ApplySettings(null); });
        var deviceStatus = Paragraph("");
        body.Children.Add(deviceStatus);
        // The device line is polled once a second, but only while it is in the visual tree.
        // Attaching starts the timer and detaching stops it, so a page that has been left stops
        // polling brain.
        var deviceClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void ShowDevice() => deviceStatus.Text = "推理设备：" + brain.ExecutionDevice;
        deviceClock.Tick += (_, _) => ShowDevice();
        deviceStatus.AttachedToVisualTree += (_, _) => { ShowDevice(); deviceClock.Start(); };
        deviceStatus.DetachedFromVisualTree += (_, _) => deviceClock.Stop();
        // Added to a page already on screen, the line was attached before the handler above existed.
        if (Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(deviceStatus)) { ShowDevice(); deviceClock.Start(); }
        Toggle("笔记本离电时暂停模型", Preferences.StopModelOnBattery, value => { Preferences.StopModelOnBattery = value; ApplySettings(null); });
        Toggle("联网获取天气和科技新闻", Preferences.PublicInfo, value => Preferences.PublicInfo = value);
        Toggle("感知当前前台应用", Preferences.ForegroundEnabled, value => Preferences.ForegroundEnabled = value);
        body.Children.Add(Paragraph("本地吐字在本机读取屏幕；由 Agent 编写日常关心时，会向它提供前台截图。"));
        body.Children.Add(ActionButton(brain.ModelAvailable ? "管理本地模型" : "安装模型", async () => await InstallModel()));
        // Each label comes from a SpeechRanges pair, so (10, 20) shows as "10–20 分钟". Only Item1
        // is stored, and the next speech is rescheduled from now. The box is disabled while Puppet
        // holds.
        SelectBox("自动说话间隔", CompanionPreferences.SpeechRanges.Select(r => $"{r.Item1}–{r.Item2} 分钟").ToArray(), Preferences.SpeechRangeIndex, value =>
        {
            Preferences.SpeechMinMinutes = CompanionPreferences.SpeechRanges[value].Item1;
            nextSpeech = DateTime.UtcNow.Add(Preferences.NextSpeechDelay(random));
        }).IsEnabled = !Puppet;
        body.Children.Add(Paragraph(Puppet ? "日常关心的触发时机已交给 Agent，此时说话间隔不可调节。关闭接管触发后恢复使用此设置。" : AgentDailyActive ? "鱼鱼按此间隔触发日常关心，由 Agent 编写吐字。" : "鱼鱼按此间隔触发日常关心，由本地模型编写吐字。"));
        body.Children.Add(new TextBlock { Text = "天气地区", Margin = new Thickness(0, 12, 0, 4) });
        var regions = new StackPanel { Spacing = 8 };
        body.Children.Add(regions);
        var country = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = CompanionRegions.Countries.Select(c => c.Name).ToArray() };
        regions.Children.Add(country);
        var levels = Enumerable.Range(0, 3).Select(_ => new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }).ToArray();
        foreach (var level in levels) regions.Children.Add(level);
        // Holds the region objects behind each level's displayed names, so a selected index maps
        // back to a region code.
        var options = new CompanionRegion[levels.Length][];
        var district = CompanionRegions.District(Preferences.WeatherRegionCode);
        var current = CompanionRegions.Country(district);
        // Starts true so that the setup selections below cannot save. It is set around every
        // programmatic refill so the level handlers ignore the changes they cause.
        bool changing = true;
        // Refills levels from `from` down. Levels past current.LeafLevel are hidden and emptied.
        // Each visible level lists the children of parentCode and selects the entry whose code
        // matches keep at that depth, or the first entry, because FindIndex's -1 becomes 0. The
        // selected code then becomes the parent for the next level.
        void Fill(int from, string parentCode, CompanionRegion[] keep)
        {
            for (int i = from; i < levels.Length; i++)
            {
                levels[i].IsVisible = i <= current.LeafLevel;
                options[i] = i <= current.LeafLevel ? CompanionRegions.Children(parentCode) : Array.Empty<CompanionRegion>();
                levels[i].ItemsSource = options[i].Select(r => r.Name).ToArray();
                levels[i].SelectedIndex = options[i].Length == 0 ? -1 : Math.Max(0, Array.FindIndex(options[i], r => i < keep.Length && r.Code == keep[i].Code));
                if (levels[i].SelectedIndex >= 0) parentCode = options[i][levels[i].SelectedIndex].Code;
            }
        }
        // Only the leaf level's selection is stored. If the leaf box is empty, nothing is written
        // and ApplySettings is not called.
        void SaveRegion()
        {
            var leaf = levels[current.LeafLevel];
            if (leaf.SelectedIndex >= 0 && leaf.SelectedIndex < options[current.LeafLevel].Length)
            {
                Preferences.WeatherRegionCode = options[current.LeafLevel][leaf.SelectedIndex].Code;
                ApplySettings(null);
            }
        }
        country.SelectedIndex = Array.IndexOf(CompanionRegions.Countries, current);
        Fill(0, current.Root, CompanionRegions.Chain(district));
        changing = false;
        country.SelectionChanged += (_, _) =>
        {
            if (changing || country.SelectedIndex < 0 || CompanionRegions.Countries[country.SelectedIndex] == current) return;
            changing = true;
            current = CompanionRegions.Countries[country.SelectedIndex];
            // Switching to China preselects the chain leading to district "340104". Any other
            // country starts each level at its first entry.
            Fill(0, current.Root, current == CompanionRegions.China ? CompanionRegions.Chain(CompanionRegions.District("340104")) : Array.Empty<CompanionRegion>());
            changing = false;
            SaveRegion();
        };
        for (int i = 0; i < levels.Length; i++)
        {
            // Copies the loop index so that each handler captures its own level rather than the
            // final value of i.
            int at = i;
            levels[at].SelectionChanged += (_, _) =>
            {
                if (changing || levels[at].SelectedIndex < 0) return;
                changing = true;
                // A change above the leaf refills only the levels below it, at their first
                // entries. A change at the leaf skips the refill and only saves.
                if (at < current.LeafLevel) Fill(at + 1, options[at][levels[at].SelectedIndex].Code, Array.Empty<CompanionRegion>());
                changing = false;
                SaveRegion();
            };
        }
        body.Children.Add(Paragraph("天气来自 Open-Meteo（Weather data by Open-Meteo.com）；美国地点使用华氏度和英里/小时。海外城市数据来自 GeoNames（CC BY 4.0）。"));
    }
    void RoutinePage()
    {
        Heading("动作与作息");
        SliderText("动作触发间隔（秒）", Preferences.AnimationIntervalSeconds, 30, 300, value => { Preferences.AnimationIntervalSeconds = (int)value; nextEvent = DateTime.UtcNow.AddSeconds(value); });
        // The meal hours are read and written through reflection by property name. The cast
        // assumes each property exists on CompanionPreferences and holds an int.
        foreach (var (label, name) in new[] { ("早餐", "BreakfastHour"), ("午餐", "LunchHour"), ("晚餐", "DinnerHour") })
        {
            var property = typeof(CompanionPreferences).GetProperty(name)!;
            SliderText(label + "时间（时）", (int)property.GetValue(Preferences)!, 0, 23, value => property.SetValue(Preferences, (int)value));
        }
    }
    void AboutPage()
    {
        Heading("关于与更新");
        // Shows the assembly version to three parts, for example 1.2.3, and appends a suffix when
        // MCP is not available.
        body.Children.Add(Paragraph("蓝色大肥鱼 " + typeof(LinuxPetWindow).Assembly.GetName().Version!.ToString(3) + (McpAvailable ? "" : " · 无MCP版")));
        Toggle("每次启动自动检查更新", Preferences.CheckUpdatesOnStartup, value => Preferences.CheckUpdatesOnStartup = value);
        body.Children.Add(ActionButton("检查更新", async () => await CheckUpdates(true)));
    }
    void AgentPage()
    {
        Heading("连接 Agent");
        BuildAgentSettings(body);
    }

    void Toggle(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = value };
        // Every change runs the callback and then Save. An indeterminate check state is passed as
        // false.
        box.IsCheckedChanged += (_, _) => { set(box.IsChecked.GetValueOrDefault()); Save(); };
        body.Children.Add(box);
    }

    void SliderText(string text, double value, double minimum, double maximum, Action<double> set, double step = 1)
    {
        // The label shows the value with at most two decimals. A positive step also turns on tick
        // snapping, so values land on multiples of the step.
        var label = new TextBlock { Text = text + "：" + value.ToString("0.##") }; var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, TickFrequency = step, IsSnapToTickEnabled = step > 0 };
        slider.ValueChanged += (_, _) => { label.Text = text + "：" + slider.Value.ToString("0.##"); set(slider.Value); Save(); };
        body.Children.Add(label); body.Children.Add(slider);
    }

    ComboBox SelectBox(string label, string[] choices, int current, Action<int> set)
    {
        body.Children.Add(new TextBlock { Text = label });
        var combo = new ComboBox { ItemsSource = choices, SelectedIndex = current, HorizontalAlignment = HorizontalAlignment.Left };
        // A cleared selection (-1) is skipped, so set only ever receives a valid index into
        // choices.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { set(combo.SelectedIndex); Save(); } };
        body.Children.Add(combo);
        // Returns the box so that a caller can adjust it further, as the speech interval box does
        // when it sets IsEnabled.
        return combo;
    }
  
}
