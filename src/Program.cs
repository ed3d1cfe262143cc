/*
 * Main turns the command-line switch into a mode: the Windows screen-saver switches /c, /p and /s,
 * plus --preview and --check. It then builds one Catalogues and one Preferences and shares them
 * with the settings window or with each SaverWindow. The WPF application runs until some code
 * calls Shutdown explicitly. SaverWindow hosts a ClockSurface. Full-screen, it ends the
 * application on a key press, a mouse click or mouse movement. Windowed, F2 opens settings and
 * rebuilds the surface.
 */
using System;
using System.Windows;

namespace LiteratureClock;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Check mode skips all WPF setup, and the result of Checks.Run becomes the exit code.
            if (args.Length != 0 && args[0] == "--check")
                return Checks.Run();

            // Closing a window does not end the application here. Each mode ends it by calling
            // Shutdown itself: when the settings window closes, when the preview parent
            // disappears, or on user input.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var catalogues = new Catalogues();
            var prefs = Preferences.Load();
            // With no arguments the program shows settings. Lowercasing lets "/C" match, and
            // StartsWith also accepts forms such as "/c:123".
            var mode = args.Length == 0 ? "/c" : args[0].ToLowerInvariant();

            if (mode.StartsWith("/c") || mode.StartsWith("-c"))
            {
                var settings = new SettingsWindow(catalogues, prefs);
                settings.Closed += (_, _) => app.Shutdown();
                settings.Show();
            }
            else if (mode.StartsWith("/p") || mode.StartsWith("-p"))
            {
                // The parent handle can follow the switch directly or come as the next argument.
                // For "/p:1234", mode[2..] is ":1234", which trims to "1234". For "/p 1234",
                // args[1] is used.
                var text = mode.Length > 2 ? mode[2..].TrimStart(':') : (args.Length > 1 ? args[1] : "");
                // A handle that fails to parse, is zero or is no longer a window makes the program
                // exit with code 1 before any window appears.
                if (!long.TryParse(text, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var parent) || parent == 0 ||
                    !Native.IsWindow((IntPtr)parent)) return 1;
                var window = new SaverWindow(catalogues, prefs, 0, false, true);
                window.Show();
                var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // The style is replaced with WS_CHILD | WS_VISIBLE before SetParent, so the window
                // sits inside the host without a border.
                Native.SetWindowLongPtr(handle, Native.GWL_STYLE, (IntPtr)(Native.WS_CHILD | Native.WS_VISIBLE));
                Native.SetParent(handle, (IntPtr)parent);
                var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // Every 250 ms the window is resized to the host's client area, whose origin is
                // 0,0, so Right and Bottom are the width and height. Once the host is gone, the
                // timer stops and the program exits.
                poll.Tick += (_, _) =>
                {
                    if (!Native.IsWindow((IntPtr)parent)) { poll.Stop(); app.Shutdown(); return; }
                    Native.GetClientRect((IntPtr)parent, out var rc);
                    Native.SetWindowPos(handle, IntPtr.Zero, 0, 0, rc.Right, rc.Bottom,
                        Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                };
                poll.Start();
                // Sizes the window right away instead of waiting for the first tick.
                Native.GetClientRect((IntPtr)parent, out var initial);
                Native.SetWindowPos(handle, IntPtr.Zero, 0, 0, initial.Right, initial.Bottom,
                    Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
            }
            else if (mode == "/s" || mode == "-s")
            {
                var index = 0;
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    // The display index counts up from 0, one window per screen.
                    var window = new SaverWindow(catalogues, prefs, index++, true, false);
                    window.Show();
                    var b = screen.Bounds;
                    var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    Native.SetWindowPos(handle, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height,
                        Native.SWP_SHOWWINDOW);
                }
            }
            else if (mode == "--preview")
            {
                var window = new SaverWindow(catalogues, prefs, 0, false, false);
                window.Closed += (_, _) => app.Shutdown();
                window.Show();
            }
            else return 1;
            app.Run();
            return 0;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            // In check mode the error goes to a temporary file instead of a dialog.
            if (args.Length != 0 && args[0] == "--check")
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "literature-clock-check-error.txt"), ex.ToString());
                return 1;
            }
            System.Windows.MessageBox.Show("Literature Clock could not load its resources. Reinstall the complete package.\n\n" + ex.Message,
                "Literature Clock", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}

public sealed class SaverWindow : Window
{
    private readonly DateTime opened = DateTime.UtcNow;
    private System.Drawing.Point? initialMouse;

    public SaverWindow(Catalogues data, Preferences p, int display, bool full, bool embedded)
    {
        Title = "Literature Clock";
        Width = 1100; Height = 720;
        WindowStyle = full || embedded ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = full || embedded ? ResizeMode.NoResize : ResizeMode.CanResize;
        ShowInTaskbar = !full && !embedded;
        Topmost = full;
        if (full) Cursor = System.Windows.Input.Cursors.None;
        Content = new ClockSurface(data, p, display, true);
        // Every full-screen window shuts down the whole application, so closing one closes every
        // screen.
        if (full)
        {
            PreviewKeyDown += (_, _) => Application.Current.Shutdown();
            PreviewMouseDown += (_, _) => Application.Current.Shutdown();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (_, _) =>
            {
                var position = System.Windows.Forms.Cursor.Position;
                // During the first second the baseline follows the cursor, so early movement is
                // ignored. After that, a move of more than 4 pixels on either axis exits. From a
                // baseline of (100,100), the point (105,100) exits, but (104,100) does not.
                if ((DateTime.UtcNow - opened).TotalSeconds < 1) { initialMouse = position; return; }
                initialMouse ??= position;
                if (Math.Abs(position.X - initialMouse.Value.X) > 4 || Math.Abs(position.Y - initialMouse.Value.Y) > 4)
                    Application.Current.Shutdown();
            };
            timer.Start();
            Closed += (_, _) => timer.Stop();
        }
        else if (!embedded)
        {
            // Keeping the latest preferences here means the next F2 dialog opens with the settings
            // that were just saved.
            var currentPreferences = p;
            PreviewKeyDown += (_, e) =>
            {
                // Only a confirmed dialog reloads the preferences and replaces the clock surface.
                if (e.Key == System.Windows.Input.Key.F2 &&
                    new SettingsWindow(data, currentPreferences) { Owner = this }.ShowDialog() == true)
                {
                    currentPreferences = Preferences.Load();
                    Content = new ClockSurface(data, currentPreferences, display, true);
                }
            };
        }
    }
}
