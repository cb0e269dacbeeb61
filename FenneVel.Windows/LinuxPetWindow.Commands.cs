/*
 * Two handlers for the pet window. ApplyTestCommandAsync does nothing unless the process has the
 * --test-mode argument. In test mode it writes test-status.json in the working directory at most
 * once a second and consumes a one-shot command from test-command.txt; failures go to
 * test-error.txt. ApplyAgentSettingsAsync works in three phases: it parses every setting to a
 * typed value, validates them all, then writes them after any consent prompt and the cancellation
 * and AgentEnabled checks. A single bad entry therefore rejects the whole batch before anything
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenneVel.Windows
{
    internal sealed partial class LinuxPetWindow : Window
    {
        private async Task ApplyTestCommandAsync(CancellationToken token)
        {
            if (!App.Args.Contains("--test-mode")) return;
            if (DateTime.UtcNow >= nextTestStatus)
            {
                // The next status write is pushed one second ahead, so calls in between skip
                // serialization.
                nextTestStatus=DateTime.UtcNow.AddSeconds(1);
                File.WriteAllText("test-status.json",JsonSerializer.Serialize(new
                {
                    version=typeof(LinuxPetWindow).Assembly.GetName().Version?.ToString(3),
                    actions=currentAction,phase,frames=player.Frames,player.PositionSeconds,player.Backend,player.LastReadMs,player.LastUiMs,player.LastCopyMs,player.LastShapeMs,text=bubbleText.Text,bubbleIsVisible=bubbleWindow.IsVisible,puppet=Puppet,mcpAvailable=McpAvailable,petIsVisible=IsVisible,hidden,fullscreenHidden,
                    brainPid=brain.RunnerPid,brainBusy=brain.Busy,brainStatus=brain.Status,generating,settingsOpen=settings!=null,x=Position.X,y=Position.Y
                }));
            }
            if (!File.Exists("test-command.txt")) return;
            string command=File.ReadAllText("test-command.txt").Trim();
            // The file is deleted before dispatch, so a command runs once even if it throws.
            File.Delete("test-command.txt");
            try
            {
                switch(command)
                {
                    case "weather": await Speak(true); break;
                    case "hide": hidden=true; Hide(); bubbleWindow.Hide(); break;
                    case "show": RestorePet(); break;
                    case "settings": OpenSettings(); break;
                    case "close-settings": settings?.Close(); break;
                    case "exit": CloseImmediately(); break;
                    case "close": Close(); break;
                    case "speech-test": await Speak(); break;
                    case "ocr":
                        // OCR runs with CancellationToken.None, so the method's token does not
                        // stop it.
                        var snapshot=await CompanionOcr.ReadAsync(CompanionNative.ResolveForeground(CompanionNative.GetForegroundWindow(),lastForeground),CancellationToken.None);
                        File.WriteAllText("ocr-status.json",JsonSerializer.Serialize(snapshot));
                        break;
                    case "render": RenderControl(this,"pet.png"); break;
                    case "render-settings": if(settings!=null) RenderControl(settings,"settings.png"); break;
                    case "render-input": if(mcpInput!=null) RenderControl(mcpInput,"input.png"); break;
                        // "bubble hello" shows "hello". Any other unmatched command is silently
                        // ignored.
                        default: if(command.StartsWith("bubble ")) ShowText(command[7..],true,false,false); break;
                }
            }
            catch(Exception ex) { File.WriteAllText("test-error.txt",ex.ToString()); }
        }

        private async Task ApplyAgentSettingsAsync(JsonElement args,CancellationToken token)
        {
            if(!args.TryGetProperty("settings",out JsonElement settingsElement)||settingsElement.ValueKind!=JsonValueKind.Object) throw new ArgumentException("settings 必须为对象。");
            var updates=new Dictionary<string,object?>();
            foreach(JsonProperty item in settingsElement.EnumerateObject())
            {
                // Names outside ControlTools.SettingNames are rejected, and McpEnabled gets its
                // own message.
                if(!FenneVel.Control.ControlTools.SettingNames.Contains(item.Name)) throw new ArgumentException(item.Name=="McpEnabled"?"MCP 接口只能由用户在设置中开启或关闭。":"未知设置："+item.Name);
                // StartupEnabled is always read as bool. Every other name takes the type of the
                // same-named CompanionPreferences property, so a wrongly shaped JSON value throws
                // from Deserialize before anything is applied.
                Type targetType=item.Name=="StartupEnabled"?typeof(bool):typeof(CompanionPreferences).GetProperty(item.Name)!.PropertyType;
                // If a name appears twice, the later value overwrites the earlier one.
                updates[item.Name]=JsonSerializer.Deserialize(item.Value.GetRawText(),targetType);
            }
            foreach(var item in updates)
            {
                // SpeechMinMinutes must be an int inside at least one of the SpeechRanges.
                // WeatherRegionCode is valid only when District returns that exact code.
                // LastBrushDate may be null or a yyyy-MM-dd string. Every key not listed must be a
                // bool.
                bool valid=item.Key switch
                {
                    "Scale" or "BubbleScale"=>Range(item.Value,0.5,2),
                    "AnimationIntervalSeconds"=>Range(item.Value,30,300),
                    "BreakfastHour" or "LunchHour" or "DinnerHour"=>Range(item.Value,0,23),
                    "BubbleDurationIndex"=>Range(item.Value,0,7),
                    "SpeechMinMinutes"=>item.Value is int number&&CompanionPreferences.SpeechRanges.Any(range=>number>=range.Minimum&&number<=range.Maximum),
                    "WeatherRegionCode"=>item.Value is string code&&CompanionRegions.District(code).Code==code,
                    "LastBrushDate"=>item.Value is null||(item.Value is string value&&DateTime.TryParseExact(value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)),
                    "Left" or "Top"=>item.Value is null||Range(item.Value,-1000000,1000000),
                    _=>item.Value is bool
                };
                if(!valid) throw new ArgumentException("设置值无效："+item.Key);
            }
            // The prompt appears only when PuppetMode goes from off to on; asking for true while
            // it is already on, or asking for false, skips it. Declining throws and leaves every
            // setting unchanged.
            if(updates.TryGetValue("PuppetMode",out object? requestedPuppet)&&requestedPuppet is true&&!Preferences.PuppetMode)
            {
                bool consented=await Confirm("让 Agent 安排日常关心与动作","开启后，鱼鱼会暂停自己的日常关心计时和动作切换，保持待机，等待 Agent 安排。如果 Agent 关闭或断开，需关闭此开关，才能恢复鱼鱼自己的日常关心与动作安排。","了解并开启",token,"取消");
                if(!consented) throw new OperationCanceledException("用户取消让 Agent 安排日常关心与动作。");
            }
            // These checks follow the awaited prompt, so cancellation or a disabled agent during
            // that wait stops the batch before any write.
            token.ThrowIfCancellationRequested();
            if(!Preferences.AgentEnabled) throw new OperationCanceledException();
            foreach(var item in updates)
            {
                // StartupEnabled goes through SetStartup. PuppetMode is skipped here and applied
                // afterwards through SetPuppet.
                if(item.Key=="StartupEnabled") SetStartup((bool)item.Value!);
                else if(item.Key!="PuppetMode") typeof(CompanionPreferences).GetProperty(item.Key)!.SetValue(Preferences,item.Value);
            }
            if(updates.TryGetValue("PuppetMode",out object? puppet)) SetPuppet((bool)puppet!);
            PixelPoint position=Position;
            // Left and Top move the window only when the value is a double. Null keeps the current
            // coordinate, and the cast truncates toward zero, so 12.7 becomes 12.
            if(updates.TryGetValue("Left",out object? left)&&left is double x) position=new PixelPoint((int)x,position.Y);
            if(updates.TryGetValue("Top",out object? top)&&top is double y) position=new PixelPoint(position.X,(int)y);
            // Once all values are stored, the window re-applies them at the computed position and
            // reconfigures the agent. The MCP input window closes if MCP chat is now off, and the
            // Linux settings view refreshes when a callback is set.
            ApplySettings(position);
            ConfigureAgent();
            if(!Preferences.McpChatEnabled) mcpInput?.Close();
            refreshLinuxSettings?.Invoke();
        }
    }
}
