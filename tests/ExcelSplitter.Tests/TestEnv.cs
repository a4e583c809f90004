using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms 测试共用一个界面线程，不能并行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelSplitter.Tests
{
    /// <summary>Test setup: settings go to a temp folder, and UI work runs on one STA thread with a message loop.</summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ExcelSplitterTests-" + Guid.NewGuid().ToString("N"));
        private static readonly Thread UiThread;
        private static SynchronizationContext _ui;

        static TestEnv()
        {
            // Mono takes LocalApplicationData from XDG_DATA_HOME: keep the real user's settings untouched.
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            var ready = new ManualResetEventSlim();
            // The UI thread may not touch this class's statics before the constructor ends.
            SynchronizationContext ui = null;
            UiThread = new Thread(() =>
            {
                using (var host = new Form())
                {
                    _ = host.Handle;
                    ui = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(ui);
                    ready.Set();
                    Application.Run();
                }
            }) { IsBackground = true };
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            ready.Wait();
            _ui = ui;
        }

        /// <summary>A fresh empty folder under the test root.</summary>
        public static string NewDir(string name)
        {
            string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the action on the UI thread and rethrows what it throws.</summary>
        public static void Ui(Action action)
        {
            Exception error = null;
            _ui.Send(_ => { try { action(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null) throw new Exception("UI thread: " + error.Message, error);
        }

        public static T Ui<T>(Func<T> func)
        {
            T result = default(T);
            Ui(() => { result = func(); });
            return result;
        }

        /// <summary>Pumps messages on the UI thread until the condition holds or the time runs out.</summary>
        public static bool Pump(Func<bool> done, int timeoutMs = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (Ui(done)) return true;
                Thread.Sleep(20);
            }
            return Ui(done);
        }
    }
}
