/*
 * Test harness that opens the real MainWindow, pumps its message loop, and drives it through its
 * own controls. Controls are located by text or accessible name in a depth-first walk of the
 * control tree. Clicks use Control.OnClick through reflection. Each action ends with DoEvents so
 * handlers have run before the test asserts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.PowerPlanner;
using Xunit;

// The window tests share the one display and the static Simulation switch.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerPlanner.Tests
{
    /// <summary>The main window as Program starts it, shown and driven by its own controls.</summary>
    internal sealed class Window : IDisposable
    {
        public readonly MainWindow Form;

        public Window(bool demo, bool desktop)
        {
            Form = new MainWindow(demo, desktop);
            Form.Show();
            // The constructor returns only once the form is visible, or the test fails after the
            // timeout.
            Pump(() => Form.Visible);
        }

        /// <summary>
        /// Polls with a 5 ms sleep until the condition holds or the time runs out, then does one
        /// final DoEvents before asserting.
        /// </summary>
        public static void Pump(Func<bool> until, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Application.DoEvents();
            Assert.True(until(), "timed out");
        }

        public IEnumerable<Control> All(Control root = null)
        {
            // Recurses pre-order, so each parent is yielded before its children.
            foreach (Control c in (root ?? Form).Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public T Find<T>(string textOrName) where T : Control
        {
            // Returns null when nothing matches; Click turns that into a failure message.
            return All().OfType<T>().FirstOrDefault(c => c.Text == textOrName || c.AccessibleName == textOrName);
        }

        /// <summary>
        /// Single fails the test unless exactly one PlanCard exists.
        /// </summary>
        public PlanCard Plan { get { return All().OfType<PlanCard>().Single(); } }

        public void Click(string textOrName)
        {
            FlatButton b = Find<FlatButton>(textOrName);
            Assert.True(b != null, "no button " + textOrName);
            // OnClick is protected, so it is invoked through reflection to raise the button's
            // Click handlers directly.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        public void Type(string name, string text)
        {
            Find<TextBox>(name).Text = text;
            Application.DoEvents();
        }

        public void Tick(string name, bool on)
        {
            Find<CheckBox>(name).Checked = on;
            Application.DoEvents();
        }

        /// <summary>The plan as "Copy plan" puts it on the clipboard.</summary>
        public string PlanText()
        {
            // Clearing first stops text left from an earlier copy from passing for this one.
            Clipboard.Clear();
            // The button reads "Copied" for a moment after each copy.
            Click(Find<FlatButton>("Copy plan") != null ? "Copy plan" : "Copied");
            return Clipboard.GetText();
        }

        public void Dispose()
        {
            // Close runs first so closing handlers fire before the form is disposed. The final
            // DoEvents then flushes any messages still queued.
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
