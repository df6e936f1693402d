using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace GoodRDP;

public static class Program
{
    public static string CrashLog =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoodRDP", "crash.log");

    // Called from crash handlers, so it must never throw itself.
    public static void LogCrash(string where, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLog)!);
            File.AppendAllText(CrashLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {ex}\n\n");
        }
        catch { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // The core's goodrdp.dll lives in core\: beside GoodRDP.exe its name is taken by GoodRDP.dll.
        NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, (name, _, _) =>
            name == "goodrdp" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "core", "goodrdp.dll")) : 0);
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // One instance: a second launch (another .rdp double-clicked) hands its activation to the
        // first and exits.
        var key = AppInstance.FindOrRegisterForKey("GoodRDP");
        if (!key.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Waited for off the STA thread, which must not block on its own COM call.
            Task.Run(() => key.RedirectActivationToAsync(activation).AsTask()).Wait();
            return;
        }
        key.Activated += (_, e) => App.Current?.Redirected(e);
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(args);
        });
    }
}
