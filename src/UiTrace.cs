/*
 * Watches the UI thread for the log: once a second a pool thread asks the dispatcher for an empty
 * turn and writes a line when the answer took longer than a second, so a hang shows in the logs.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace IxdeTor;

static class UiTrace
{
    static Timer? timer;
    static int waiting;

    public static void Start(Dispatcher ui)
    {
        if (timer != null) return;
        timer = new Timer(_ =>
        {
            if (Interlocked.Exchange(ref waiting, 1) == 1) return;
            var took = Stopwatch.StartNew();
            ui.Invoke(() => { });
            if (took.ElapsedMilliseconds > 1000) LogFile.Write("UI: de interface hing " + took.ElapsedMilliseconds + " ms");
            waiting = 0;
        }, null, 1000, 1000);
    }
}
