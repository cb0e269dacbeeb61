using System.Reflection;
using Avalonia;
using Avalonia.Threading;
using FenneVel.Windows;

namespace FenneVel.Tests;

/// <summary>Test classes marked [Collection("Pet")] share one live pet.</summary>
[CollectionDefinition("Pet")]
public sealed class PetCollection : ICollectionFixture<PetFixture>;

/// <summary>
/// Starts Avalonia with the program's App on the X display in $DISPLAY once per test process,
/// and a LinuxPetWindow in test mode whose data folder (current directory) is a new temporary
/// folder; its assets come from the test output folder (AppContext.BaseDirectory).
/// </summary>
public sealed class PetFixture : IDisposable
{
    private static readonly Lazy<Task> platform = new(StartPlatform);
    private readonly string previousDirectory = Environment.CurrentDirectory;

    public string DataFolder { get; } = Directory.CreateTempSubdirectory("fennevel-pet-").FullName;
    internal LinuxPetWindow Pet { get; private set; } = null!;

    public PetFixture()
    {
        Environment.CurrentDirectory = DataFolder;
        App.Args = ["--test-mode"];
        platform.Value.Wait(TimeSpan.FromSeconds(60));
        Restart().Wait(TimeSpan.FromSeconds(60));
    }

    /// <summary>Runs Avalonia's dispatcher on its own thread for the rest of the process.</summary>
    private static Task StartPlatform()
    {
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread ui = new(() =>
        {
            try
            {
                AppBuilder.Configure<App>().UsePlatformDetect().SetupWithoutStarting();
                ready.SetResult();
            }
            catch (Exception error) { ready.SetException(error); return; }
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "Avalonia UI" };
        ui.Start();
        return ready.Task;
    }

    /// <summary>A new pet, after the last one closed (closing ends no lifetime in tests).</summary>
    internal async Task Restart()
    {
        Environment.CurrentDirectory = DataFolder;
        Pet = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            LinuxPetWindow pet = new();
            pet.Show();
            return pet;
        });
        await Until(() => Pet.IsVisible, "the pet shows");
    }

    /// <summary>Runs code on the UI thread against the live window.</summary>
    internal Task<T> Ui<T>(Func<LinuxPetWindow, T> action) => Dispatcher.UIThread.InvokeAsync(() => action(Pet)).GetTask();
    internal Task Ui(Action<LinuxPetWindow> action) => Dispatcher.UIThread.InvokeAsync(() => action(Pet)).GetTask();
    internal Task Ui(Func<LinuxPetWindow, Task> action) => Dispatcher.UIThread.InvokeAsync(() => action(Pet));

    /// <summary>A private field or property of the window (call on the UI thread, or through Ui).</summary>
    internal T Get<T>(string name) => (T)(Member(name, out object target) switch
    {
        FieldInfo field => field.GetValue(target),
        PropertyInfo property => property.GetValue(target),
        _ => throw new MissingMemberException(name)
    })!;

    internal void Set(string name, object? value)
    {
        if (Member(name, out object target) is FieldInfo field) field.SetValue(target, value);
        else ((PropertyInfo)Member(name, out target)).SetValue(target, value);
    }

    /// <summary>A private method of the window; a returned Task is awaited.</summary>
    internal async Task<object?> Call(string name, params object?[] arguments)
    {
        MethodInfo method = typeof(LinuxPetWindow).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        object? result = await Dispatcher.UIThread.InvokeAsync(() => method.Invoke(method.IsStatic ? null : Pet, arguments));
        if (result is Task task)
        {
            await task;
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }
        return result;
    }

    private MemberInfo Member(string name, out object target)
    {
        target = Pet;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        return (MemberInfo?)typeof(LinuxPetWindow).GetField(name, flags) ?? typeof(LinuxPetWindow).GetProperty(name, flags)
            ?? throw new MissingMemberException(nameof(LinuxPetWindow), name);
    }

    /// <summary>Polls (on the UI thread) until the condition holds, else fails naming it.</summary>
    internal async Task Until(Func<bool> condition, string what, double seconds = 20)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Dispatcher.UIThread.InvokeAsync(condition))
        {
            if (DateTime.UtcNow > end) Assert.Fail("Timed out waiting until " + what);
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        try
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                Set("exitReady", true);
                Pet.Close();
            });
        }
        catch (Exception) { }
        Environment.CurrentDirectory = previousDirectory;
    }
}
