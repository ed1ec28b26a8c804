/*
 * Runs one instance through a named global mutex, loads settings, applies the startup option, then
 * runs the tray context.
 */
using NetMo.Settings;
using NetMo.UI;

namespace NetMo;

internal static class Program
{
    private const string MutexName = "Global\\NetMo_SingleInstance_v1";

    [STAThread]
    private static void Main()
    {
        // If another process already owns the mutex, createdNew is false and Main returns at once.
        using var instanceMutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            return;
        }

        ApplicationConfiguration.Initialize();
        var settings = AppSettings.Load();
        AppSettings.ApplyStartupSetting(settings.StartWithWindows);
        Application.Run(new NetMoApplicationContext(settings));
    }
}
