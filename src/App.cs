/*
 * Keeps only one copy of the WPF app running by using a named mutex and a named auto-reset event.
 * At startup it opens the event, then tries to own the mutex. A process that loses signals the
 * event and shuts down. The owner shows the main window and starts a background thread that waits
 * on the event and restores the window from the tray on the UI dispatcher. On exit the watcher
 * flag is set and the mutex is released so a relaunch can take it.
 */
using System.Windows;

namespace VelraRel;

public partial class App : System.Windows.Application
{
    private const string MutexId = "Local\\VelraRel.SingleInstance";
    private const string EventId = "Local\\VelraRel.Activate";

    private static Mutex? _instance;
    private EventWaitHandle? _activate;
    private volatile bool _stopWatching;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // The event is opened before the mutex check, so a losing process can signal it too.
            // If opening fails, activation signalling is quietly skipped.
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, EventId);
        }
        catch
        {
        }

        if (!TryAcquireInstance())
        {
            try
            {
                _activate?.Set();
            }
            catch
            {
            }

            Shutdown();
            return;
        }

        var w = new MainWindow();
        MainWindow = w;

        // Запуск с `--minimized` (например, автозапуск) — окно остаётся
        // скрытым и сразу уходит в трей.
        if (Environment.GetCommandLineArgs().Contains("--minimized"))
            w.StartHidden = true;

        w.Show();
        WatchActivationRequests(w);
    }

    private static bool TryAcquireInstance()
    {
        // Short retry window — absorbs quick restart-after-quit races without
        // blocking the UI for long.
        for (int i = 0; i < 4; i++)
        {
            // There are four attempts, each failed one followed by a 700 ms pause, so a losing
            // process gives up after about 2.8 s.
            var mutex = new Mutex(true, MutexId, out var createdNew);
            if (createdNew) { _instance = mutex; return true; }

            mutex.Dispose();
            Thread.Sleep(700);
        }
        return false;
    }

    /// <summary>
    /// Отдаёт OS-mutex, если процесс сам решает перезапуститься: иначе новый процесс
    /// увидит владельца и откажется стартовать.
    /// </summary>
    public static void ReleaseInstanceLock()
    {
        try { _instance?.ReleaseMutex(); } catch { }
        try { _instance?.Dispose(); } catch { }
        _instance = null;
    }

    private void WatchActivationRequests(MainWindow window)
    {
        if (_activate == null) return;

        var evt = _activate;
        var t = new Thread(() =>
        {
            while (!_stopWatching)
            {
                bool signaled;
                // The 400 ms timeout lets the loop see _stopWatching within about that time after
                // OnExit sets it.
                try { signaled = evt.WaitOne(400); }
                catch { break; }

                if (!signaled || _stopWatching) continue;
                try { Dispatcher.BeginInvoke(window.RestoreFromTray); }
                catch { break; }
            }
        })
        { IsBackground = true, Name = "fenronor-activate" };
        t.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stopWatching = true;
        ReleaseInstanceLock();
        base.OnExit(e);
    }
}
