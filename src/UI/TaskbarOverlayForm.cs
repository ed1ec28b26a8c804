/*
 * Shows the current download and upload speed in a small borderless window. The window is
 * reparented into the taskbar host window, or, when no host is found, floats as a topmost window
 * placed by TaskbarHelper. Speed, settings and reposition requests only set pending flags, and
 * ScheduleRefresh posts one PerformQueuedRefresh per batch to the UI thread, which resizes, moves
 * and redraws as needed. In transparent mode the text is drawn with a shadow into a bitmap handed
 * to LayeredWindowRenderer.Present; otherwise ordinary painting over a theme-matched background is
 * used. After RequestShutdown, every entry point returns early.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using NetMo.Native;
using NetMo.Network;
using NetMo.Settings;

namespace NetMo.UI;

public sealed class TaskbarOverlayForm : Form
{
    private readonly Font _font;
    private readonly StringFormat _stringFormat;
    private AppSettings _settings;
    private IntPtr _taskbarHost;
    private bool _embedded;
    /// <summary>
    /// True while a PerformQueuedRefresh is posted but has not yet run, so repeated requests post
    /// only one.
    /// </summary>
    private bool _refreshScheduled;
    private bool _pendingFullRefresh;
    private bool _pendingRepositionOnly;
    private bool _shutdownRequested;
    /// <summary>
    /// _lastClientBounds and _lastLayoutSize hold the last position passed to SetWindowPos and the
    /// last measured size, so an unchanged layout skips the move.
    /// </summary>
    private Rectangle _lastClientBounds;
    private Size _lastLayoutSize;
    private string _displayText = "↓0 B/s  ↑0 B/s";
    private bool _transparentMode = true;
    /// <summary>
    /// Lets a reposition-only pass skip redrawing when the text is the same as at the last draw.
    /// </summary>
    private string _lastRenderedText = string.Empty;

    public TaskbarOverlayForm(AppSettings settings)
    {
        _settings = settings;
        _font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        // GenericTypographic drops the extra padding GDI+ normally adds around text, so the
        // measured width closely follows the glyphs.
        _stringFormat = new StringFormat(StringFormat.GenericTypographic)
        {
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces,
            LineAlignment = StringAlignment.Center
        };

        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = false;
        StartPosition = FormStartPosition.Manual;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // Double buffering is enabled only for opaque backgrounds. ApplyBackgroundStyle repeats
        // this choice whenever the settings change.
        if (_settings.BackgroundMode != OverlayBackgroundMode.Transparent)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
        }
        // No handle exists yet at this point, so the layered-style part of this call does nothing
        // until OnHandleCreated applies it.
        ApplyBackgroundStyle();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var exStyle = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GWL_EXSTYLE);
        // WS_EX_TOOLWINDOW keeps the window off the taskbar buttons and out of Alt+Tab.
        // WS_EX_NOACTIVATE stops a click from taking focus away from the active application.
        var newExStyle = new IntPtr(exStyle.ToInt64() | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
        NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GWL_EXSTYLE, newExStyle);
        ApplyLayeredAttributes();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Embedding needs the real window handle, so it is first tried on show rather than in the
        // constructor.
        EmbedIntoTaskbar();
        ApplyBackgroundStyle();
        QueueFullRefresh();
    }

    public void ApplySettings(AppSettings settings)
    {
        if (_shutdownRequested)
        {
            return;
        }

        _settings = settings;
        ApplyBackgroundStyle();
        QueueFullRefresh();
    }

    public void UpdateSpeed(SpeedSample sample)
    {
        if (_shutdownRequested)
        {
            return;
        }

        var text = SpeedFormatter.FormatDisplay(sample);
        // Identical formatted text means the visible line would not change, so rate changes that
        // round to the same text cause no refresh.
        if (text == _displayText)
        {
            return;
        }

        _displayText = text;
        QueueFullRefresh();
    }

    public void Reposition()
    {
        if (_shutdownRequested)
        {
            return;
        }

        QueueRepositionOnly();
    }

    public void RequestShutdown()
    {
        _shutdownRequested = true;
        _pendingFullRefresh = false;
        _pendingRepositionOnly = false;
        _refreshScheduled = false;

        // Only a window that is not embedded is hidden here; an embedded one is left as it is.
        if (IsHandleCreated && !_embedded)
        {
            NativeMethods.ShowWindow(Handle, NativeMethods.SW_HIDE);
        }
    }

    public void DetachFromTaskbar()
    {
        if (!IsHandleCreated || !_embedded)
        {
            return;
        }

        // Clearing the parent and swapping WS_CHILD back to WS_POPUP reverses EmbedIntoTaskbar and
        // leaves a top-level window.
        NativeMethods.SetParent(Handle, IntPtr.Zero);
        var style = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GWL_STYLE);
        var newStyle = new IntPtr((style.ToInt64() & ~NativeMethods.WS_CHILD) | NativeMethods.WS_POPUP);
        NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GWL_STYLE, newStyle);
        _embedded = false;
        _taskbarHost = IntPtr.Zero;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // In transparent mode nothing is drawn through WM_PAINT, because the visible pixels come
        // from RenderTransparentLayer.
        if (_transparentMode) return;
        base.OnPaintBackground(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_transparentMode)
        {
            return;
        }

        // The opaque path fills the window with the theme color, then draws the text with
        // ClearType and no shadow.
        e.Graphics.Clear(BackColor);
        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        SpeedTextRenderer.Draw(e.Graphics, _displayText, ClientRectangle, _font, withShadow: false);
        _lastRenderedText = _displayText;
    }

    private void ApplyBackgroundStyle()
    {
        _transparentMode = _settings.BackgroundMode == OverlayBackgroundMode.Transparent;

        if (_transparentMode)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
            DoubleBuffered = false;
            // Transparency comes from the layered bitmap rather than a color key, so
            // TransparencyKey stays empty in both modes.
            TransparencyKey = Color.Empty;
            BackColor = Color.Black;
        }
        else
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            TransparencyKey = Color.Empty;
            BackColor = TaskbarTheme.GetTaskbarBackgroundColor();
        }

        ApplyLayeredAttributes();
    }

    private void ApplyLayeredAttributes()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        // WS_EX_LAYERED is set only for transparent mode. Removing it in opaque mode returns the
        // window to ordinary painting.
        var exStyle = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GWL_EXSTYLE);
        if (_transparentMode)
        {
            NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GWL_EXSTYLE, new IntPtr(exStyle.ToInt64() | NativeMethods.WS_EX_LAYERED));
        }
        else
        {
            NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GWL_EXSTYLE, new IntPtr(exStyle.ToInt64() & ~NativeMethods.WS_EX_LAYERED));
        }
    }

    private bool EmbedIntoTaskbar()
    {
        if (_shutdownRequested)
        {
            return false;
        }

        // When the window is already embedded and has a known host, nothing is redone, which keeps
        // this check cheap on every refresh.
        if (_embedded && _taskbarHost != IntPtr.Zero)
        {
            return true;
        }

        // When no host is found the method returns false, and ApplyPositionAndRender then places
        // the window by screen coordinates instead.
        if (!TaskbarHelper.TryGetTaskbarHost(out var host))
        {
            return false;
        }

        _taskbarHost = host;
        var style = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GWL_STYLE);
        // A child window needs WS_CHILD in place of WS_POPUP before SetParent, and WS_VISIBLE
        // keeps it shown inside the host.
        var newStyle = new IntPtr((style.ToInt64() & ~NativeMethods.WS_POPUP) | NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE);
        NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GWL_STYLE, newStyle);
        NativeMethods.SetParent(Handle, host);
        TopMost = false;
        _embedded = true;
        ApplyLayeredAttributes();
        return true;
    }

    private void QueueFullRefresh()
    {
        if (_shutdownRequested)
        {
            return;
        }

        _pendingFullRefresh = true;
        ScheduleRefresh();
    }

    private void QueueRepositionOnly()
    {
        if (_shutdownRequested)
        {
            return;
        }

        _pendingRepositionOnly = true;
        ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        // Before the handle exists, a request only leaves its pending flag set; the full refresh
        // queued in OnShown then picks it up.
        if (_shutdownRequested || !IsHandleCreated)
        {
            return;
        }

        if (_refreshScheduled)
        {
            return;
        }

        _refreshScheduled = true;
        // BeginInvoke queues the work on the UI thread and returns at once, so requests that
        // arrive before it runs are merged into one pass.
        BeginInvoke(new Action(PerformQueuedRefresh));
    }

    private void PerformQueuedRefresh()
    {
        // The flag is cleared first, so a request made during this pass schedules a new one.
        _refreshScheduled = false;
        if (_shutdownRequested)
        {
            _pendingFullRefresh = false;
            _pendingRepositionOnly = false;
            return;
        }

        var fullRefresh = _pendingFullRefresh;
        var repositionOnly = _pendingRepositionOnly;
        _pendingFullRefresh = false;
        _pendingRepositionOnly = false;

        // A full refresh also repositions, so a pending reposition read alongside it needs no
        // separate pass.
        if (fullRefresh)
        {
            UpdateLayout();
            ApplyPositionAndRender(forceRender: true);
            return;
        }

        if (repositionOnly)
        {
            ApplyPositionAndRender(forceRender: false);
        }
    }

    private void ApplyPositionAndRender(bool forceRender)
    {
        // When embedding fails, the window is placed by screen coordinates and made topmost.
        if (!EmbedIntoTaskbar())
        {
            if (TaskbarHelper.TryGetOverlayScreenBounds(ClientSize, _settings.DisplayOffsetX, out var screenBounds))
            {
                TopMost = true;
                Bounds = screenBounds;
            }

            // In this path only transparent mode draws, and only when forced or when the text has
            // changed.
            if (_transparentMode)
            {
                if (forceRender || _displayText != _lastRenderedText)
                {
                    RenderTransparentLayer();
                    _lastRenderedText = _displayText;
                }
            }

            return;
        }

        if (!TaskbarHelper.TryGetOverlayClientBounds(_taskbarHost, ClientSize, _settings.DisplayOffsetX, out var clientBounds))
        {
            return;
        }

        // Example: with the same bounds and size but new text, moved is false, so SetWindowPos is
        // skipped and only the text is redrawn.
        var moved = clientBounds != _lastClientBounds || ClientSize != _lastLayoutSize;

        if (moved)
        {
            // HWND_TOP with SWP_NOACTIVATE moves and resizes the window in one call without taking
            // focus. SWP_SHOWWINDOW shows it if it is hidden.
            NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOP,
                clientBounds.X, clientBounds.Y, clientBounds.Width, clientBounds.Height,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
            _lastClientBounds = clientBounds;
        }

        if (_transparentMode)
        {
            // The layered bitmap is rebuilt after a move as well as after a text change.
            if (forceRender || moved || _displayText != _lastRenderedText)
            {
                RenderTransparentLayer();
                _lastRenderedText = _displayText;
            }
        }
        else
        {
            if (forceRender || _displayText != _lastRenderedText)
            {
                // Update makes the invalidated area paint now instead of waiting for the next
                // WM_PAINT.
                Invalidate();
                Update();
                _lastRenderedText = _displayText;
            }
        }
    }

    private void RenderTransparentLayer()
    {
        // Nothing is drawn before the handle exists or while the client area has zero width or
        // height.
        if (!IsHandleCreated || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        using var bitmap = LayeredWindowRenderer.CreateTransparentBitmap(ClientSize.Width, ClientSize.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Clearing to Color.Transparent leaves every pixel the text does not cover fully
            // see-through.
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            SpeedTextRenderer.Draw(graphics, _displayText, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), _font, withShadow: true);
        }

        LayeredWindowRenderer.Present(Handle, bitmap);
    }

    private void UpdateLayout()
    {
        // A 1x1 bitmap only supplies a Graphics object for measuring, using the same text hint as
        // transparent drawing.
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var size = graphics.MeasureString(_displayText, _font, PointF.Empty, _stringFormat);
        // Example: a measured size of 101.3 x 15.2 becomes 106 x 18, that is, rounded up plus four
        // pixels of width and two of height.
        _lastLayoutSize = new Size((int)Math.Ceiling(size.Width) + 4, (int)Math.Ceiling(size.Height) + 2);
        ClientSize = _lastLayoutSize;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The font and string format were created by this form, so the form disposes them.
            _font.Dispose();
            _stringFormat.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Draws the speed line in two colors, splitting it at the up arrow so the download and upload
/// halves can differ.
/// </summary>
internal static class SpeedTextRenderer
{
    public static void Draw(Graphics graphics, string text, Rectangle bounds, Font font, bool withShadow)
    {
        var downloadColor = Color.FromArgb(118, 255, 3);
        var uploadColor = Color.FromArgb(255, 213, 79);

        if (withShadow)
        {
            // The shadow is the same text in semi-transparent black, shifted one pixel right and
            // down. It is drawn first, so the colored text covers it.
            DrawParts(graphics, text, bounds, font, Color.FromArgb(140, 0, 0, 0), Color.FromArgb(140, 0, 0, 0), 1, 1);
        }

        DrawParts(graphics, text, bounds, font, downloadColor, uploadColor, 0, 0);
    }

    private static void DrawParts(
        Graphics graphics,
        string text,
        Rectangle bounds,
        Font font,
        Color downloadColor,
        Color uploadColor,
        int offsetX,
        int offsetY)
    {
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces,
            LineAlignment = StringAlignment.Center
        };

        var arrowIndex = text.IndexOf('↑');
        var textBounds = new Rectangle(bounds.X + offsetX, bounds.Y + offsetY, bounds.Width, bounds.Height);

        // Text without an up arrow is drawn whole in the download color.
        if (arrowIndex < 0)
        {
            using var brush = new SolidBrush(downloadColor);
            graphics.DrawString(text, font, brush, textBounds, format);
            return;
        }

        // Example: "↓1.5 KB/s  ↑200 B/s" splits into "↓1.5 KB/s  " and "↑200 B/s", with the two
        // spaces staying at the end of the first part.
        var downloadPart = text[..arrowIndex];
        var uploadPart = text[arrowIndex..];

        using (var downloadBrush = new SolidBrush(downloadColor))
        {
            graphics.DrawString(downloadPart, font, downloadBrush, textBounds, format);
        }

        // MeasureTrailingSpaces makes this width include the two trailing spaces, so the upload
        // part starts after the gap rather than touching the download text.
        var downloadWidth = graphics.MeasureString(downloadPart, font, textBounds.Size, format).Width;

        using var uploadBrush = new SolidBrush(uploadColor);
        graphics.DrawString(
            uploadPart,
            font,
            uploadBrush,
            new RectangleF(textBounds.X + downloadWidth, textBounds.Y, textBounds.Width - downloadWidth, textBounds.Height),
            format);
    }
}

/// <summary>
/// Picks the opaque overlay background from the current user's light or dark theme setting.
/// </summary>
internal static class TaskbarTheme
{
    public static Color GetTaskbarBackgroundColor()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("SystemUsesLightTheme");
            // Only an integer value of 1 means light. A missing key, any other value or any
            // registry error gives the dark color.
            if (value is int systemLightTheme && systemLightTheme == 1)
            {
                return Color.FromArgb(243, 243, 243);
            }
        }
        catch
        {
        }

        return Color.FromArgb(32, 32, 32);
    }
}
