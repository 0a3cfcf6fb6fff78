/*
 * Runs every window test body on one background STA thread fed through a blocking queue, and hands
 * its exception back to the xUnit thread. Helpers open the main window on that thread, find
 * controls depth-first, answer modal dialogs with a polling timer and pump messages while waiting.
 * Test parallelization is off because every test shares this thread and the program's static
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaserGasTestApplication.Tests
{
    /// <summary>
    /// Runs the window tests on one thread, which owns every window as the program's main thread
    /// would, and answers the program's modal dialogs.
    /// </summary>
    static class Ui
    {
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        static Ui()
        {
            // Lives for the whole run; being background, it does not keep the process alive.
            Thread thread = new Thread(() => { foreach (Action a in _work.GetConsumingEnumerable()) a(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // done is set even when body throws, so the wait below also sees a failing test end.
            _work.Add(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            // Sixty seconds bounds a test stuck behind a modal dialog that no WhenDialog answers.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the window test did not end");
            // Rethrows on the test thread with the original stack trace.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static frmMain Open(FakeUart uart)
        {
            frmMain form = new frmMain(uart);
            form.Show();
            return form;
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                // Depth-first: a child's whole subtree is searched before its next sibling; null
                // when nothing matches.
                T found = c as T != null && match((T)c) ? (T)c : Find(c, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return Find<T>(parent, c => c.Name == name);
        }

        /// <summary>
        /// When the next modal dialog with this button shows, does prepare on it and presses it.
        /// </summary>
        public static void WhenDialog(string button, Action<Form> prepare = null)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            // Ticks run inside the modal dialog's own message loop, so WhenDialog must be called
            // before the step that opens the dialog; it polls every 50 ms until a modal form shows
            // the button.
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                Button b = dialog == null ? null : Find<Button>(dialog, c => c.Text == button);
                if (b == null)
                    return;
                // Disposed first so the dialog is handled only once.
                timer.Dispose();
                if (prepare != null)
                    prepare(dialog);
                b.PerformClick();
            };
            timer.Start();
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                // Lets queued window messages, timer ticks included, run during the wait of up to
                // ten seconds.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checks once more, so a condition met right at the deadline still passes.
            Assert.True(condition(), "timed out");
        }
    }
}
