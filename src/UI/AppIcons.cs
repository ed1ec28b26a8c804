/*
 * Supplies the tray icon: the embedded resource first, then the executable's associated icon, then
 * the stock application icon. The first two are cached in a static field.
 */
namespace NetMo.UI;

internal static class AppIcons
{
    private static Icon? _trayIcon;

    public static Icon GetTrayIcon()
    {
        if (_trayIcon is not null)
        {
            return _trayIcon;
        }

        var resourceStream = typeof(AppIcons).Assembly.GetManifestResourceStream("NetMo.app.ico");
        if (resourceStream is not null)
        {
            _trayIcon = new Icon(resourceStream);
            return _trayIcon;
        }

        var executablePath = Application.ExecutablePath;
        if (!string.IsNullOrEmpty(executablePath))
        {
            var extractedIcon = Icon.ExtractAssociatedIcon(executablePath);
            if (extractedIcon is not null)
            {
                _trayIcon = extractedIcon;
                return _trayIcon;
            }
        }

        // This fallback is not cached, so each later call repeats both lookups.
        return SystemIcons.Application;
    }
}
