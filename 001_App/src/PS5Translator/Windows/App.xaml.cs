using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PS5Translator.Windows.Views;

namespace PS5Translator.Windows
{
    public partial class App : Application
    {
        private static Mutex? s_instanceMutex;
        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before the instance check and applies to every ComboBox, including ones
            // created later.
            EventManager.RegisterClassHandler(typeof(ComboBox),
                                              UIElement.PreviewMouseWheelEvent,
                                              (MouseWheelEventHandler)OnComboBoxPreviewMouseWheel);

            if (!EnsureSingleDesktopInstanceOrActivateExisting())
            {
                // Another desktop instance is running – just exit
                Environment.Exit(0);
                return;
            }

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            base.OnStartup(e);

            var main = new MainWindow();

            MainWindow = main;

            main.Show();
        }

        private static bool EnsureSingleDesktopInstanceOrActivateExisting()
        {
            try
            {
                int currentPid = Environment.ProcessId;
                var procs = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                try
                {
                    // Two passes: activation is tried first, so other copies are only killed when
                    // none of them has a window.
                    foreach (var p in procs)
                    {
                        if (p.Id == currentPid) continue;
                        IntPtr hWnd = IntPtr.Zero;
                        try { hWnd = p.MainWindowHandle; } catch { }
                        if (hWnd != IntPtr.Zero)
                        {
                            try
                            {
                                // A minimized window is restored first, because
                                // SetForegroundWindow alone does not unminimize it.
                                if (IsIconic(hWnd))
                                {
                                    ShowWindow(hWnd, SW_RESTORE);
                                }
                                SetForegroundWindow(hWnd);
                            }
                            catch { }
                            // The first other copy with a window wins, and returning false makes
                            // startup exit before any window is created.
                            return false;
                        }
                    }
                    foreach (var p in procs)
                    {
                        if (p.Id == currentPid) continue;
                        try
                        {
                            // A windowless copy older than 2 seconds is treated as stale and
                            // killed with its child processes; younger ones are left running.
                            if (DateTime.Now - p.StartTime > TimeSpan.FromSeconds(2))
                            {
                                p.Kill(entireProcessTree: true);
                                p.WaitForExit(1000);
                            }
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Process objects hold OS handles, so each is disposed even if a pass throws.
                    foreach (var p in procs)
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
                s_instanceMutex = new Mutex(true, "Global\\HermesSub_Desktop_SingleInstance", out _);
            }
            catch
            {
            }
            // Any failure while scanning falls through to true, so this copy starts instead of
            // exiting.
            return true;
        }

        private const int SW_RESTORE = 9;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        private static void OnComboBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Luôn chặn cuộn của ComboBox để không đổi lựa chọn ngoài ý muốn
                e.Handled = true;

                if (comboBox.IsDropDownOpen)
                {
                    // Khi dropdown đang mở, đẩy sự kiện cuộn lên parent để không bị kẹt
                    if (VisualTreeHelper.GetParent(comboBox) is UIElement parent)
                    {
                        // The original event was marked handled above and will not bubble further,
                        // so a new MouseWheel event is raised on the parent.
                        var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                        {
                            RoutedEvent = UIElement.MouseWheelEvent,
                            Source = comboBox
                        };
                        parent.RaiseEvent(args);
                    }
                }
                // Khi dropdown đóng, đã handled để chặn, không cuộn parent
            }
        }
    }
}
