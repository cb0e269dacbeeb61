using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FenneVel.Deployment;
using FenneVel.Windows;

namespace FenneVel.Tests;

/// <summary>An HttpListener on 127.0.0.1 standing in for the weather service and model sources.</summary>
internal sealed class LocalWeb : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly CancellationTokenSource Closing = new();

    public LocalWeb(Func<HttpListenerContext, Task> handle)
    {
        // Port 0 lets the system pick a free port; that port is released and then given to the
        // HttpListener.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        listener.Prefixes.Add(Root);
        listener.Start();
        // Each request is handled on its own task, so a slow handler never blocks the next
        // request.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // A failing handler aborts the response, so the client sees an error instead
                    // of waiting.
                    try { await handle(context); }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        });
    }

    public string Root { get; }

    /// <summary>The model runner stand-in, stubs/llama-server.</summary>
    public static string Runner
    {
        get
        {
            DirectoryInfo? folder = new(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder!.FullName, "stubs"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs", "llama-server", "llama-server");
        }
    }

    public static async Task Send(HttpListenerContext context, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    public void Dispose()
    {
        Closing.Cancel();
        listener.Close();
    }
}

/// <summary>The local model's speech, run by the pet with the runner stand-in.</summary>
[Collection("Pet")]
public sealed class SpeechTests : IDisposable
{
    /// <summary>
    /// The bubble texts asserted below come from these values: 21.5°C now, 17–24°C today, an 80%
    /// chance of rain.
    /// </summary>
    private const string Forecast = """
        {"current":{"temperature_2m":21.5,"relative_humidity_2m":60,"apparent_temperature":20,"weather_code":61,"wind_speed_10m":8},
         "daily":{"weather_code":[63],"temperature_2m_max":[24],"temperature_2m_min":[17],"precipitation_probability_max":[80]}}
        """;
    private readonly PetFixture pet;
    private readonly LocalWeb web = new(context => LocalWeb.Send(context, Forecast));
    private readonly string power = Directory.CreateTempSubdirectory("fennevel-power-").FullName;

    public SpeechTests(PetFixture pet)
    {
        this.pet = pet;
        // Points the pet's weather requests and model runner at this class's local services.
        Environment.SetEnvironmentVariable("FENNEVEL_WEATHER_URL", web.Root + "v1/forecast");
        Environment.SetEnvironmentVariable("FENNEVEL_LLAMA_SERVER", LocalWeb.Runner);
        // A temporary power-supply folder lets a test add or remove a battery.
        CompanionBrain.PowerSupplies = power;
        string model = Path.Combine(pet.DataFolder, "models", ModelStore.HuggingFace.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        // A model file is written in the data folder so that RefreshModelAvailability finds one.
        File.WriteAllBytes(model, [.. "GGUF"u8, 3, 0, 0, 0]);
        pet.Ui(w =>
        {
            w.Preferences.PublicInfo = true;
            w.Preferences.ForegroundEnabled = false;
            Brain.RefreshModelAvailability();
        }).Wait();
    }

    private CompanionBrain Brain => pet.Get<CompanionBrain>("brain");
    private string Bubble => pet.Get<TextBlock>("bubbleText").Text ?? "";

    [Fact]
    public async Task TimerSpeechStreamsTheModelsCareWithTheWeather()
    {
        // Tick speaks only to a user idle for 8 s to 10 min.
        if (await pet.Ui(_ => CompanionNative.IdleSeconds) > 600) Process.Start("xdotool", "mousemove_relative 1 0").WaitForExit();
        await pet.Until(() => CompanionNative.IdleSeconds >= 8, "the user is idle", 15);
        // Makes the timer's speech due now.
        await pet.Ui(_ => pet.Set("nextSpeech", DateTime.UtcNow));
        await pet.Until(() => Bubble.Contains("蜀山区当前小雨，气温 21.5°C") && !pet.Get<bool>("generating"), "the timer's speech shows", 40);
        Assert.True(await pet.Ui(_ => pet.Get<bool>("streamed")));
        Assert.EndsWith("要照顾好自己哦～", await pet.Ui(_ => Bubble));
        Assert.Equal("GPU：Stand-in GPU（Vulkan0）", await pet.Ui(_ => Brain.ExecutionDevice));
    }

    [Fact]
    public async Task MenuWeatherSpeaksAndHidingCancelsTheSpeechTest()
    {
        await pet.Call("SpeakManual", true);
        Assert.Contains("今天中雨，17～24°C，降水概率 80%", await pet.Ui(_ => Bubble));

        Task test = pet.Call("SpeakManual", false);
        // Waits until the speech is streaming, so that hiding interrupts a speech already under
        // way.
        await pet.Until(() => pet.Get<bool>("streamed") && Brain.Busy, "the speech test streams");
        await Menu("隐藏桌宠");
        await test.WaitAsync(TimeSpan.FromSeconds(30));
        await pet.Ui(w =>
        {
            Assert.False(Brain.Busy);
            Assert.False(pet.Get<Window>("bubbleWindow").IsVisible);
            Assert.DoesNotContain("要照顾好自己哦～", Bubble);
            // Hiding cancels the speech but leaves the runner process running.
            Assert.NotNull(Brain.RunnerPid);
        });
        await pet.Call("RestorePet");
    }

    [Fact]
    public async Task SpeechIsRefusedWhenTheModelIsOffPausedOnBatteryOrMissing()
    {
        await pet.Ui(w => w.Preferences.ModelEnabled = false);
        try
        {
            await pet.Call("SpeakManual", false);
            Assert.Equal("主人，请先在设置里启用本地大模型哦~", await pet.Ui(_ => pet.Get<string>("fullText")));
        }
        finally { await pet.Ui(w => w.Preferences.ModelEnabled = true); }

        // The runner must be running, so its stop on battery can be observed.
        await pet.Ui(_ => Brain.WarmUp());
        await pet.Until(() => Brain.RunnerPid is not null, "the runner starts");
        string battery = Directory.CreateDirectory(Path.Combine(power, "BAT0")).FullName;
        File.WriteAllText(Path.Combine(battery, "type"), "Battery\n");
        // A discharging battery counts as running on battery.
        File.WriteAllText(Path.Combine(battery, "status"), "Discharging\n");
        await pet.Until(() => Brain.RunnerPid is null, "the tick stops the runner on battery", 10);
        await pet.Call("SpeakManual", false);
        Assert.Equal("主人，当前设置为笔记本离电暂停模型，可以在设置里调节哦。", await pet.Ui(_ => pet.Get<string>("fullText")));
        Directory.Delete(battery, true);
        // With the battery folder gone, the pet is back on mains power.
        await pet.Until(() => Brain.CanRunOnCurrentPower, "mains power is back", 10);

        File.Delete(Path.Combine(pet.DataFolder, "models", ModelStore.HuggingFace.FileName));
        await pet.Ui(_ => Brain.RefreshModelAvailability());
        Task missing = pet.Call("SpeakManual", false);
        await pet.Until(() => pet.Get<Window?>("modelDialog")?.IsVisible == true, "a missing model opens the installer");
        // Closing the installer lets the pending SpeakManual call finish.
        await pet.Call("CloseModelInstaller");
        await missing.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private Task Menu(string title) => pet.Ui(w =>
    {
        // OpenMenu fills the menu's ItemsSource, which the item lookup below depends on.
        w.GetType().GetMethod("OpenMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(w, null);
        ((IEnumerable<MenuItem>)w.ContextMenu!.ItemsSource!).Single(item => (string?)item.Header == title).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        w.ContextMenu.Close();
    });

    public void Dispose()
    {
        // The runner, model file and power folder are reset, so later classes in the collection
        // start without a model and on real power.
        pet.Ui(_ => Brain.Stop()).Wait();
        File.Delete(Path.Combine(pet.DataFolder, "models", ModelStore.HuggingFace.FileName));
        pet.Ui(_ => Brain.RefreshModelAvailability()).Wait();
        CompanionBrain.PowerSupplies = "/sys/class/power_supply";
        Directory.Delete(power, true);
        web.Dispose();
    }
}
