using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Adw;
using Gio;
using GLib;
using Telronex.Core.Api;
using Telronex.Core.Device;
using Telronex.Core.I18n;
using Telronex.Desk.Views;
using Action = System.Action;
using Application = Adw.Application;
using Task = System.Threading.Tasks.Task;

namespace Telronex.Desk
{
    /// <summary>The launch side: where the session watcher runs, and
    /// what the watcher needs from a Gtk.Application to turn what it
    /// sees into a window. The loop itself, and everything it asks of
    /// the folders, lives in Core; this is the part that is Gtk.</summary>
    internal sealed class Device : IDeviceHost
    {
        // The directory older builds used.
        private static readonly string LegacyDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "com.telronex.desktop");

        /// <summary>
        /// A local test build gets no legacy directory, so nothing from older builds' folder is
        /// read or moved.
        /// </summary>
        public static DeviceFolders Folders { get; } = new DeviceFolders(
            Services.DataDir,
            Core.Api.TelronexApi.IsLocalTest ? null : LegacyDir);
        /// <summary>
        /// This follows the same rule as Folders, for loading the device id.
        /// </summary>
        private static readonly string Legacy =
            Core.Api.TelronexApi.IsLocalTest ? null : LegacyDir;

        private static DeviceLoop _loop;
        private static CancellationTokenSource _cts;

        private readonly Application _app;

        private Device(Application app) => _app = app;

        /// <summary>The running loop's counters, for the window of the
        /// same name; null when the services are off.</summary>
        public static DeviceLoop Loop => _loop;

        /// <summary>Start once. The token is read through the session
        /// on every request, so the loop opens no account of its
        /// own.</summary>
        public static void Start(Application app)
        {
            // A second call does nothing. Stop only cancels and never clears _loop, so a stopped
            // loop is not started again by this.
            if (_loop != null) return;
            var name = Environment.MachineName;
            // An empty machine name becomes "Linux PC".
            _loop = new DeviceLoop(
                new DeviceInfo(DeviceInfo.LoadId(Services.DataDir, Legacy),
                                string.IsNullOrEmpty(name) ? "Linux PC" : name,
                                "TELRONEX Linux",
                                "TelronexDesktop/1.2.99"),
                new DeviceLink(Services.Api),
                Folders,
                new DeviceFiles(Folders, XdgTrash.ForUser()),
                new Device(app),
                () => Services.Session.Token);
            _loop.Failed += e => Console.Error.WriteLine("device: " + e);
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // The loop runs on the thread pool. Every callback that touches Gtk must go through
            // Ui.
            Task.Run(() => _loop.RunAsync(ct));
        }

        public static void Stop() => _cts?.Cancel();

        private static Lang L => TelronexApp.Lang;

        /// <summary>
        /// This queues the action on the GLib main loop. Returning false runs it once.
        /// </summary>
        private static void Ui(Action a) => GLib.Functions.IdleAdd(0, () =>
        {
            try { a(); }
            catch (GLib.GException e)
            {
                // After teardown the native handle behind the window
                // or notification is already freed; nothing left worth
                // doing with it.
                Console.Error.WriteLine("device ui: " + e.Message);
            }
            return false;
        });

        public void Revoked() => Ui(() =>
        {
            var n = Notification.New("TELRONEX");
            n.SetBody(Strings.Get(L, "dev.revoked"));
            _app.SendNotification("device-revoked", n);
        });

        public void LimitHit(DeviceLimit limit) => Ui(() => LimitWindow.Open(_app, limit));
        public void LimitCleared() => Ui(LimitWindow.CloseIfOpen);

        public void SignedOut() => Ui(() =>
        {
            // A decision awaited for an account that is gone is
            // successful-looking nonsense.
            ApprovalWindow.CloseIfOpen();
            LimitWindow.CloseIfOpen();
        });

        /// <summary>To the dialog on the UI thread, and back here off
        /// it, once a decision or the loop's own deadline has settled
        /// it. Cancellation closes the dialog and forgets the window.</summary>
        public Task<Decision> AskAsync(ApprovalAsk ask, CancellationToken ct)
        {
            // Continuations run asynchronously, so setting the result from the dialog on the UI
            // thread does not run the loop's code there.
            var done = new TaskCompletionSource<Decision>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores a decision that arrives after cancellation has already settled
            // the task.
            Ui(() => ApprovalWindow.Show(_app, ask, d => done.TrySetResult(d)));
            // Show is queued before the close can be, so even a token that is already cancelled
            // closes the dialog after it has opened.
            ct.Register(() =>
            {
                done.TrySetCanceled();
                Ui(ApprovalWindow.CloseIfOpen);
            });
            return done.Task;
        }
    }
}
