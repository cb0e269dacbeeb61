/*
 * Handles the pet window's pointer, close and timer events, and builds parts of the settings
 * window. A press (which sets `dragging` and the two origins) is followed by the move and release
 * handlers here; release ends it as a drag, a click or a double click, and each outcome is
 * published as an interaction event. The first close request is usually cancelled so that a
 * farewell animation plays, and the final Closed handler tears everything down and shuts the
 * application. The nested page classes hold a reference to the owning window and rebuild its
 * settings panels from its preferences and agent state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenneVel.Agent;
using FenneVel.Diagnostics;

namespace FenneVel.Windows;

internal sealed partial class LinuxPetWindow:Window
{
    /// <summary>
    /// Places the window at its start position plus the pointer's total screen offset from the
    /// press point, rather than adding per-event deltas.
    /// </summary>
    private void OnPointerMoved(object? a,PointerEventArgs e)
    {
        if(!dragging)return;
        var p=this.PointToScreen(e.GetPosition(this));
        var dx=p.X-dragOrigin.X;
        var dy=p.Y-dragOrigin.Y;
        // Drag threshold uses the Manhattan distance scaled by DesktopScaling; at scaling 1.5 the
        // pointer must travel more than 6 pixels, e.g. dx=4, dy=3 gives 7 and starts the drag.
        if(!dragged&&Math.Abs(dx)+Math.Abs(dy)>4*DesktopScaling)
        {
            dragged=true;
            PublishInteraction("drag_start",new{x=Position.X,y=Position.Y});
            if(!Puppet)Play(policy.Find("被鼠标拖拽悬空反馈"),"Drag",false);
        }
        // Runs even below the threshold, so small jitter still moves the window without counting
        // as a drag.
        Position=new PixelPoint(windowOrigin.X+dx,windowOrigin.Y+dy);
        MoveBubble();
    }
    private void OnPointerReleased(object? a,PointerReleasedEventArgs e)
    {
        if(!dragging)return;
        // Cleared before releasing capture, so the capture-lost handler that may follow sees no
        // active drag and does nothing.
        dragging=false;
        e.Pointer.Capture(null);
        // Clamp runs before Save, so the position written is the clamped one.
        Clamp();
        Save();
        if(dragged)
        {
            // Zeroed so a click right after a drag cannot pair with an earlier click into a double
            // click.
            lastClickAt=0;
            PublishInteraction("drag_end",new{x=Position.X,y=Position.Y,cancelled=false});
            // Idle is used only when no queued animation was started.
            if(!Puppet&&!PlayQueued())Idle();
        }
        else
        {
            PublishInteraction("click",new{button="left",x=Position.X,y=Position.Y});
            var point=this.PointToScreen(e.GetPosition(this));
            var now=Environment.TickCount64;
            // A double click needs a previous click within 500 ms and within 8 pixels (Manhattan)
            // of it; e.g. (100,100) at 1000 ms then (104,103) at 1400 ms gives 400 ms and 7
            // pixels, so it qualifies.
            var doubleClick=lastClickAt!=0&&now-lastClickAt<=500&&Math.Abs(point.X-lastClickPoint.X)+Math.Abs(point.Y-lastClickPoint.Y)<=8;
            lastClickAt=now;lastClickPoint=point;
            // If the input cannot be opened, the double click falls through to an ordinary click
            // animation.
            if(doubleClick&&TryOpenMcpInput())
            {
                // Reset so a third quick click does not form another double click.
                lastClickAt=0;
                // Don't play click animation after double-click (opens input)
            }
            else
            {
                if(!Puppet)Play(policy.Choose("Click",Context(),random),"Click",false);
            }
        }
        e.Handled=true;
    }
    /// <summary>
    /// Ends an interrupted drag as cancelled, without clamping or saving the position.
    /// </summary>
    private void OnPointerCaptureLost(object? a,PointerCaptureLostEventArgs c)
    {
        if(dragging)
        {
            dragging=false;
            if(dragged)PublishInteraction("drag_end",new{x=Position.X,y=Position.Y,cancelled=true});
            if(!Puppet)Idle();
        }
    }
    /// <summary>
    /// Save and CloseModelInstaller run on every close request, including ones that are then
    /// cancelled.
    /// </summary>
    private void OnWindowClosing(object? a,WindowClosingEventArgs e)
    {
        Save();
        CloseModelInstaller();
        // Only these cases let the close proceed; otherwise it is cancelled and the farewell
        // sequence starts.
        if(exitReady||closed||Puppet)return;
        e.Cancel=true;
        // A repeated close request during the farewell stays cancelled and starts nothing new.
        if(phase=="Exit")return;
        // The speechVersion bump, brain stop and move-rule reset happen before the window is
        // reshown and unpaused, so the exit animation is not overtaken by pending speech or
        // movement.
        speechVersion++;
        brain.Stop();
        moveRule=null;
        settings?.Close();
        hidden=false;
        fullscreenHidden=false;
        Show();
        player.Paused=false;
        Play(policy.Find("女仆屈膝礼仪"),"Exit",false);
        ShowText("主人再见~鱼鱼喜欢主人哦",false,true);
    }
    private void OnWindowClosed(object? a,EventArgs c)
    {
        DiagnosticLog.Write(DiagnosticEvent.AppStopped,"Linux");
        // Runs once the window is really closed: the closed flag is set first, then the timer, the
        // MCP server, the brain, the player and the windows are stopped, and the mutex is released
        // last after a final save.
        closed=true;timer.Stop();StopMcp();brain.Dispose();player.Dispose();bubbleWindow.Close();settings?.Close();Save();mutex.Dispose();
        ((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).Shutdown();
    }
    private async void OnTimerTick(object? a,EventArgs c)
    {
        await Tick();
    }
    /// <summary>
    /// Builds a menu item that runs the action on click; a disabled item shows but cannot be
    /// clicked.
    /// </summary>
    internal static MenuItem MenuEntry(string title,Action action,bool available=true)
    {
        var i=new MenuItem{Header=title,IsEnabled=available};
        i.Click+=(_,_)=>action();
        return i;
    }
    [System.Serializable]
    private sealed class Helpers{
        public static readonly Helpers Instance=new();
        internal bool IsModelOption(AgentConfigOption o)=>o.Category=="model";
        /// <summary>
        /// Labels a choice as "group · name" when it has a group, e.g. group "A" and name "B" give
        /// "A · B"; the choice value goes in Tag.
        /// </summary>
        internal ComboBoxItem ToChoiceItem(AgentConfigChoice c){var item=new ComboBoxItem{Content=(c.Group.Length>0?c.Group+" · ":"")+c.Name,Tag=c.Value};ToolTip.SetTip(item,c.Description);return item;}
        /// <summary>
        /// Formats a pair such as (5,10) as "5–10" followed by the minutes unit.
        /// </summary>
        internal string FormatRange((int,int)r)=>$"{r.Item1}–{r.Item2} 分钟";
        internal string CountryName(CompanionCountry c)=>c.Name;
        internal ComboBox CreateCombo(int a)=>new(){HorizontalAlignment=HorizontalAlignment.Left};
    }
    private sealed class AgentSettingsPage
    {
        /// <summary>
        /// The refreshing flag stops OnHarnessSelected from treating repopulation as a user choice.
        /// </summary>
        public bool refreshing;public ComboBox? select;public AgentAdapterStore? adapters;public LinuxPetWindow owner=null!;public Action refreshWorkspace=null!;public Action refreshConfiguration=null!;public TextBlock? state;public TextBlock? details;public TextBlock? wake;public CheckBox? daily;public CheckBox? puppet;public CheckBox? enabled;public StackPanel? extra;public DispatcherTimer? clock;
        /// <summary>
        /// Detected harnesses sort first because OrderByDescending puts true before false; the
        /// selection becomes the item whose Tag matches the saved harness id, or nothing if none
        /// matches.
        /// </summary>
        internal void RefreshHarnesses(){refreshing=true;if(select!=null&&adapters!=null)select.ItemsSource=HarnessCatalog.All.OrderByDescending(h=>adapters.FindExecutable(h)!=null).Select(h=>new ComboBoxItem{Content=h.Name+(adapters.FindExecutable(h)==null?h.Id=="antigravity"?" · 连接时准备官方组件":" · 未检测到":" · 已检测到"),Tag=h.Id}).ToArray();if(select!=null)select.SelectedItem=select.Items.OfType<ComboBoxItem>().FirstOrDefault(x=>(string?)x.Tag==owner.Preferences.AgentHarnessId);refreshing=false;}
        /// <summary>
        /// ArgumentList passes the website as one argument to xdg-open, with no shell quoting.
        /// </summary>
        internal void OpenWebsite(){Process.Start(new ProcessStartInfo("xdg-open"){ArgumentList={HarnessCatalog.Get(owner.Preferences.AgentHarnessId).Website}});}
        internal void Reconnect(){owner.agent?.RestartAsync();}
        internal async void StartNewConversation(){if(!await owner.Confirm("开始新对话","将建立新的鱼鱼对话，后续使用新的上下文。","确定"))return;owner.agent?.ResetAsync();}
        internal void CancelTurn(){owner.agent?.CancelCurrentAsync();}
        internal void EditPersona(){
            if(owner.agent==null)return;
            // Install runs before the read, and the persona file path comes from the skills
            // object.
            var skills=owner.agent.Skills;skills.Install();
            var editor=new TextBox{Text=File.ReadAllText(skills.PersonaPath),AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=320};
            var c=new StackPanel{Spacing=15};c.Children.Add(LinuxPetWindow.Paragraph("保存后在下一轮消息中应用，可修改或清空。"));c.Children.Add(editor);
            var window=LinuxPetWindow.Dialog("鱼鱼人设",c,700,560);
            // Saving writes the editor text atomically and allows an empty persona; a null Text is
            // saved as empty.
            c.Children.Add(LinuxPetWindow.ActionButton("保存",()=>{AtomicText.Write(skills.PersonaPath,editor.Text??"");window.Close();}));
            window.Show(owner.settings);
        }
        /// <summary>
        /// Also runs on each clock tick, and it picks one of four wake texts from the PuppetMode
        /// and AgentDailySpeech flags, adding a warning in puppet mode while the agent is not
        /// connected.
        /// </summary>
        internal void Refresh(){refreshWorkspace();refreshConfiguration();if(select?.SelectedItem is ComboBoxItem item&&item.Tag is string tag&&tag=="antigravity")item.Content="Antigravity CLI"+(adapters!.FindExecutable(HarnessCatalog.Get("antigravity"))==null?" · 连接时准备官方组件":" · 已检测到");if(state!=null)state.Text=(owner.agent?.Status??"尚未连接")+"\n"+(owner.agent?.Detail??"选择后连接，双击鱼鱼即可对话。");if(details!=null)details.Text=$"程序：{owner.agent?.ExecutablePath}\n版本：{owner.agent?.Version}\n模型：{owner.agent?.CurrentModel}\n对话编号：{owner.agent?.SessionId}\n内部工具连接：{owner.mcpServer?.Connections??0}\n点击响应：{owner.Preferences.AgentRespondToClick}；拖动响应：{owner.Preferences.AgentRespondToDrag}（可由 Agent 调整）";if(wake!=null){wake.Text=owner.Preferences.PuppetMode&&owner.Preferences.AgentDailySpeech?"下一次日常关心："+(owner.agent?.NextWake??"等待 Agent 安排"):owner.Preferences.PuppetMode?"Agent 安排日常关心的时机，本地模型负责吐字。下一次关心："+(owner.agent?.NextWake??"等待 Agent 预约"):owner.Preferences.AgentDailySpeech?"鱼鱼决定何时关心主人，Agent 编写关心的话。":"鱼鱼按自己的节奏关心主人，日常说话使用内置模型。";if(owner.Preferences.PuppetMode&&owner.agent?.Connected!=true)wake.Text+="\nAgent 未连接，鱼鱼保持待机；关闭第二个开关可恢复鱼鱼自己的安排。";}}
        /// <summary>
        /// Choosing a harness stores its id, reconfigures the agent and saves.
        /// </summary>
        internal void OnHarnessSelected(object? a,SelectionChangedEventArgs c){if(!refreshing&&select?.SelectedItem is ComboBoxItem item&&item.Tag is string id){owner.Preferences.AgentHarnessId=id;owner.ConfigureAgent();owner.Save();}}
        internal void OnDailySpeechChanged(object? a,RoutedEventArgs c){owner.Preferences.AgentDailySpeech=daily?.IsChecked==true;owner.ApplySettings();Refresh();}
        /// <summary>
        /// Turning puppet mode off needs no confirmation; turning it on does, and a declined prompt
        /// unticks the box and changes nothing.
        /// </summary>
        internal async void OnPuppetChanged(object? a,RoutedEventArgs c){if(puppet?.IsChecked!=true){owner.SetPuppet(false);owner.Save();Refresh();return;}if(!await owner.Confirm("让 Agent 安排日常关心与动作","开启后，鱼鱼会暂停自己的日常关心计时和动作切换，保持待机，等待 Agent 安排。如果 Agent 关闭或断开，需关闭此开关，才能恢复鱼鱼自己的日常关心与动作安排。","了解并开启")){puppet.IsChecked=false;return;}owner.SetPuppet(true);owner.Save();Refresh();}
        internal async void OnEnabledChanged(object? a,RoutedEventArgs c)
        {
            // The box stays disabled while the confirmation is awaited, so it cannot be toggled
            // again meanwhile; finally always enables it again.
            enabled!.IsEnabled=false;
            try
            {
                var on=enabled.IsChecked==true;
                if(on&&!await owner.Confirm("连接本机 Agent","开启连接后，所选 Agent 可以读取和修改大肥鱼的设置，获取当前前台窗口或整个屏幕的截图，并接收你通过鱼鱼输入的内容与交互事件。Agent 可能将这些信息发送给它配置的模型服务。请留意隐私安全，仅连接你信任的 Agent。","了解并开启")){enabled.IsChecked=false;return;}
                // Turning the connection off forces puppet mode off first, and the puppet box is
                // then synced to the resulting preference.
                if(!on)owner.SetPuppet(false);owner.Preferences.AgentEnabled=on;if(on)owner.InitializeMcp();else owner.StopMcp();if(extra!=null)extra.IsVisible=on;if(puppet!=null)puppet.IsChecked=owner.Preferences.PuppetMode;owner.Save();Refresh();
            }
            finally{enabled.IsEnabled=true;}
        }
        internal void OnClockTick(object? a,EventArgs c){Refresh();}
        /// <summary>
        /// Stops the refresh clock when the page leaves the visual tree.
        /// </summary>
        internal void OnDetached(object? a,VisualTreeAttachmentEventArgs c){clock!.Stop();}
    }
    private sealed partial class SettingsPages
    {
        public LinuxPetWindow owner=null!;
        public Action? selectedPage;
        public StackPanel? body;
        public ScrollViewer? scroll;
        /// <summary>
        /// Clears every reference to the closed settings window and pushes the next animation event
        /// a full interval past now.
        /// </summary>
        internal void OnSettingsClosed(object? a,EventArgs c){owner.disposeLogConsole?.Invoke();owner.disposeLogConsole=null;owner.settings=null;owner.refreshLinuxSettings=null;DiagnosticLog.Write(DiagnosticEvent.LogLevelChanged);owner.Save();owner.nextEvent=DateTime.UtcNow.AddSeconds(owner.Preferences.AnimationIntervalSeconds);}
        internal void Select(Action page){selectedPage=page;page();}
        /// <summary>
        /// Disposes any log console that the previous page created before clearing the body.
        /// </summary>
        internal void Header(string text){owner.disposeLogConsole?.Invoke();owner.disposeLogConsole=null;body!.Children.Clear();body.Children.Add(new TextBlock{Text=text,FontSize=25,FontWeight=FontWeight.SemiBold,Margin=new Thickness(0,0,0,16)});}
        internal void Toggle(string text,bool value,Action<bool> set){var box=new CheckBox{Content=text,IsChecked=value,Margin=new Thickness(0,4)};box.IsCheckedChanged+=(_,_)=>set(box.IsChecked==true);body!.Children.Add(box);}
        /// <summary>
        /// The slider snaps to the tick, and the label shows at most two decimals, e.g. 1.5 as
        /// "1.5" and 2 as "2".
        /// </summary>
        internal void Range(string text,double value,double low,double high,Action<double> set,double tick=1){var label=new TextBlock{Text=text+"："+value.ToString("0.##"),Margin=new Thickness(0,12,0,0)};var slider=new Slider{Minimum=low,Maximum=high,Value=value,TickFrequency=tick,IsSnapToTickEnabled=true};slider.ValueChanged+=(_,_)=>{label.Text=text+"："+slider.Value.ToString("0.##");set(slider.Value);};body!.Children.Add(label);body.Children.Add(slider);}
        /// <summary>
        /// Returns the combo so the caller can change it later; the callback receives the new
        /// index.
        /// </summary>
        internal ComboBox Choice(string label,string[] choices,int selected,Action<int> set){body!.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,10,0,4)});var combo=new ComboBox{ItemsSource=choices,SelectedIndex=selected,HorizontalAlignment=HorizontalAlignment.Left};combo.SelectionChanged+=(_,_)=>set(combo.SelectedIndex);body.Children.Add(combo);return combo;}
    }
}
