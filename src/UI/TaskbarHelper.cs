/*
 * Finds the taskbar windows and works out where the overlay should sit next to the clock. Handles
 * for the taskbar, its rebar child and the clock are cached in static fields. EnsureShellCache
 * rechecks them with IsWindow and finds any that are missing, and InvalidateCache forces a full
 * lookup. Positions are computed in screen coordinates and can be mapped into a host window's
 * client space.
 */
using NetMo.Native;

namespace NetMo.UI;

internal static class TaskbarHelper
{
    private static IntPtr _cachedShell;
    private static IntPtr _cachedRebar;
    private static IntPtr _cachedClock;

    public static void InvalidateCache()
    {
        _cachedShell = IntPtr.Zero;
        _cachedRebar = IntPtr.Zero;
        _cachedClock = IntPtr.Zero;
    }

    public static bool TryGetTaskbarHost(out IntPtr hostWindow)
    {
        if (!EnsureShellCache())
        {
            hostWindow = IntPtr.Zero;
            return false;
        }

        // The rebar is the preferred host; the taskbar window itself is used when no rebar was
        // found.
        hostWindow = _cachedRebar != IntPtr.Zero ? _cachedRebar : _cachedShell;
        return hostWindow != IntPtr.Zero;
    }

    public static bool TryGetOverlayScreenBounds(Size contentSize, int offsetX, out Rectangle screenBounds)
    {
        screenBounds = Rectangle.Empty;
        if (!EnsureShellCache() || !NativeMethods.GetWindowRect(_cachedShell, out var taskbarRect))
        {
            return false;
        }

        ComputeScreenPosition(contentSize, offsetX, taskbarRect, out var x, out var y);

        screenBounds = new Rectangle(x, y, contentSize.Width, contentSize.Height);
        return true;
    }

    public static bool TryGetOverlayClientBounds(IntPtr hostWindow, Size contentSize, int offsetX, out Rectangle clientBounds)
    {
        clientBounds = Rectangle.Empty;
        if (!EnsureShellCache())
        {
            return false;
        }

        if (!NativeMethods.GetWindowRect(_cachedShell, out var taskbarRect))
        {
            return false;
        }

        if (!NativeMethods.GetWindowRect(hostWindow, out var hostRect))
        {
            return false;
        }

        ComputeScreenPosition(contentSize, offsetX, taskbarRect, out var x, out var y);

        var topLeft = new NativeMethods.POINT { X = x, Y = y };
        // The screen corners are converted to host client coordinates, because a child window is
        // placed relative to its parent's client area.
        NativeMethods.ScreenToClient(hostWindow, ref topLeft);

        var bottomRight = new NativeMethods.POINT { X = x + contentSize.Width, Y = y + contentSize.Height };
        NativeMethods.ScreenToClient(hostWindow, ref bottomRight);

        clientBounds = Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        var hostWidth = hostRect.Width;
        // The box is shifted left so it ends at the host's width, keeping its size, then X is
        // clamped at 0. With host width 800 and Right 830, X moves left by 30.
        if (clientBounds.Right > hostWidth)
        {
            clientBounds.X -= clientBounds.Right - hostWidth;
        }

        if (clientBounds.X < 0)
        {
            clientBounds.X = 0;
        }
        return true;
    }

    private static bool EnsureShellCache()
    {
        // Fast path: the shell handle is still valid, so only a stale or missing rebar or clock is
        // looked up again.
        if (_cachedShell != IntPtr.Zero && NativeMethods.IsWindow(_cachedShell))
        {
            if (_cachedRebar == IntPtr.Zero || !NativeMethods.IsWindow(_cachedRebar))
            {
                _cachedRebar = NativeMethods.FindWindowEx(_cachedShell, IntPtr.Zero, "ReBarWindow32", null);
            }

            if (_cachedClock == IntPtr.Zero || !NativeMethods.IsWindow(_cachedClock))
            {
                // Uses the rebar just refreshed; without a rebar the clock stays zero and
                // placement falls back to the taskbar rectangle.
                _cachedClock = FindTrayClock(_cachedRebar);
            }

            return true;
        }

        _cachedShell = NativeMethods.FindWindow("Shell_TrayWnd", null);
        if (_cachedShell == IntPtr.Zero)
        {
            return false;
        }

        _cachedRebar = NativeMethods.FindWindowEx(_cachedShell, IntPtr.Zero, "ReBarWindow32", null);
        _cachedClock = FindTrayClock(_cachedRebar);
        return true;
    }

    private static void ComputeScreenPosition(Size contentSize, int offsetX, NativeMethods.RECT taskbarRect, out int x, out int y)
    {
        if (_cachedClock != IntPtr.Zero && NativeMethods.GetWindowRect(_cachedClock, out var clockRect))
        {
            // The box sits 8 px left of the clock plus the offset, is centred on the clock, and is
            // kept inside the taskbar. Clock Left 1700, width 120, offset 0 gives x 1572; clock
            // Top 1040 and Height 40 with height 30 give y 1045.
            x = clockRect.Left - contentSize.Width - 8 + offsetX;
            y = clockRect.Top + Math.Max(0, (clockRect.Height - contentSize.Height) / 2);
            x = Math.Max(taskbarRect.Left + 4, x);
            y = Math.Min(y, taskbarRect.Bottom - contentSize.Height - 2);
        }
        else
        {
            // Without a clock, the box sits 180 px left of the taskbar's right edge and is centred
            // vertically, with no left clamp.
            x = taskbarRect.Right - contentSize.Width - 180 + offsetX;
            y = taskbarRect.Top + Math.Max(0, (taskbarRect.Height - contentSize.Height) / 2);
        }
    }

    private static IntPtr FindTrayClock(IntPtr rebar)
    {
        if (rebar == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var child = IntPtr.Zero;
        var buffer = new System.Text.StringBuilder(256);

        while (true)
        {
            // Passing the previous child as hwndChildAfter walks the rebar's direct children one
            // at a time, and zero ends the walk.
            child = NativeMethods.FindWindowEx(rebar, child, null, null);
            if (child == IntPtr.Zero)
            {
                break;
            }

            buffer.Clear();
            NativeMethods.GetClassName(child, buffer, buffer.Capacity);
            var className = buffer.ToString();

            if (className == "TrayClockWClass" || className == "ClockButton")
            {
                return child;
            }
        }

        return IntPtr.Zero;
    }
}
