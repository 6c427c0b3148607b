/*
 * Drives the real Form1 on the test thread: Start installs a Windows Forms synchronization context
 * and shows the form, and PumpUntil then runs its message loop by hand until a condition holds or
 * time runs out. Parallel runs are off because the tests share the machine's static fields and
 * this single loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _11090306.Tests
{
    // Runs the real Form1 as Program does, pumping its message loop from the test.
    internal static class FormRunner
    {
        public static Form1 Start()
        {
            // Set before the form is built, so any context captured while building it posts back
            // to this thread, where DoEvents in PumpUntil runs the posted work.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form1 Form = new Form1();
            Form.Show();
            return Form;
        }   //Start()

        public static bool PumpUntil(Func<bool> done, int milliseconds = 10000)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (!done() && Watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            // A timeout returns false rather than throwing. done is checked once more here, so a
            // success on the last pass still counts.
            return done();
        }   //PumpUntil()

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Searches all nested controls; Single throws on zero or several matches, and the cast
            // throws on a wrong type.
            return (T)form.Controls.Find(name, true).Single();
        }   //Find()

        // Each dialog that opens over the form is handed to onDialog (which closes it) while the returned timer runs.
        public static System.Windows.Forms.Timer WatchDialogs(Form form, Action<Form> onDialog)
        {
            System.Windows.Forms.Timer Watcher = new System.Windows.Forms.Timer { Interval = 50 };
            Watcher.Tick += (sender, e) =>
            {
                // ToList takes a snapshot because closing a dialog changes OpenForms during the
                // loop. Ticks arrive only while some message loop runs.
                foreach (Form Dialog in Application.OpenForms.Cast<Form>().Where(F => F != form && F.Visible).ToList())
                    onDialog(Dialog);
            };
            Watcher.Start();
            return Watcher;
        }   //WatchDialogs()

        public static void Connect(Form1 form)
        {
            Find<Button>(form, "BtnConnectToAirmove").PerformClick();
            Assert.True(PumpUntil(() => form.SystemState == Form1.tSystemStates.READY_FORFIRMWARE), "not ready after connect: " + form.SystemState);
        }   //Connect()
    }
}
