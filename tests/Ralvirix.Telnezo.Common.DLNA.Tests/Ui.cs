using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// Acts on the windows of the run (under Xvfb) from the test thread, as a person would: waits for
    /// a window, reads and fills its controls, clicks its buttons and answers message boxes.
    /// </summary>
    public static class Ui
    {
        /// <summary>The one window thread of the run, as a host has one; Mono's X11 driver wants one.</summary>
        private static readonly Control _uiThread = StartUiThread();

        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return control;
        }

        /// <summary>Starts the function on the window thread, as the host's window would call it.</summary>
        public static Task<T> Run<T>(Func<T> function)
        {
            var result = new TaskCompletionSource<T>();
            _uiThread.BeginInvoke((Action)(() =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            }));
            return result.Task;
        }

        /// <summary>Starts the action on the window thread.</summary>
        public static Task<bool> Run(Action action)
        {
            return Run(() => { action(); return true; });
        }

        /// <summary>Waits until a window of this type is shown.</summary>
        public static T WaitFor<T>() where T : Form
        {
            for (int i = 0; i < 200; i++)
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    return form;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(typeof(T).Name + " was not shown");
        }

        /// <summary>Waits for a message box, returns its text and presses the button.</summary>
        public static string AnswerMessageBox(string button)
        {
            for (int i = 0; i < 200; i++)
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.BeginInvoke((Action)(() => box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
                    return text;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No message box was shown");
        }

        /// <summary>Runs a function on the window's thread and returns its value.</summary>
        public static T Read<T>(Form form, Func<T> read)
        {
            return (T)form.Invoke(read);
        }

        /// <summary>Finds a control of the window by its name.</summary>
        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Clicks a button without waiting for what the click opens.</summary>
        public static void Click(Form form, string buttonName)
        {
            form.BeginInvoke((Action)(() => Find<Button>(form, buttonName).PerformClick()));
        }

        /// <summary>Waits until the condition holds on the window's thread.</summary>
        public static void WaitUntil(Form form, Func<bool> condition)
        {
            for (int i = 0; i < 200 && !Read(form, condition); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(Read(form, condition));
        }
    }
}
