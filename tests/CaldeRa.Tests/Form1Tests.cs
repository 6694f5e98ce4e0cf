/*
 * NUnit tests that drive Form1 in-process through its private fields, the registry and the default
 * audio render endpoint. SetUp deletes the option tree and sets the endpoint to half volume,
 * unmuted. Start shows a form and pumps messages until its fade-in has ended, and TearDown
 * disposes it. Get reads private fields by name, PumpUntil runs the message loop while waiting,
 * and ClickOkOn answers a message box raised inside an action. SerialPortTests reuses these
 * helpers and this SetUp and TearDown.
 */
namespace CaldeRa.Tests
{
    using CoreAudioApi;
    using Microsoft.Win32;
    using NUnit.Framework;
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows.Forms;

    [TestFixture]
    public class Form1Tests
    {
        private const string TreePath = @"Software\ZENDATIX\CaldeRa\";
        private AudioEndpointVolume volume;
        private Form1 form;

        [SetUp]
        public void SetUp()
        {
            // Every test starts with no stored options, so the form falls back to its defaults;
            // passing false keeps a missing tree from throwing.
            Registry.LocalMachine.DeleteSubKeyTree(TreePath, false);
            this.volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia).AudioEndpointVolume;
            // Half volume is the baseline the volume assertions count from: 0.5 reads back as 500
            // in the form.
            this.volume.MasterVolumeLevelScalar = 0.5f;
            this.volume.Mute = false;
        }

        [TearDown]
        public void TearDown()
        {
            // The null check lets a test call TearDown itself before restarting the form; the
            // later TearDown from NUnit then does nothing.
            if (this.form != null)
            {
                this.form.Dispose();
                this.form = null;
            }
        }

        internal static object Get(Form1 form, string name)
        {
            // Finds instance or static non-public fields only. An unknown name makes GetField
            // return null, so the test fails with a NullReferenceException.
            return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);
        }

        internal static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Each pass runs pending messages, so form timers and events fire on this thread, then
            // sleeps 5 ms. The loop ends when done holds or the time is spent.
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            // The condition is checked once more, so the result is true only if it holds at the
            // end.
            return done();
        }

        // Clicks OK on the message box that the action shows, as a user does; returns its text.
        internal static string ClickOkOn(Action action)
        {
            string said = null;
            Timer timer = new Timer();
            timer.Interval = 100;
            // A box shown inside the action runs its own modal loop, and this timer still ticks
            // there every 100 ms.
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                {
                    // The box is found by its runtime type name, and its text is read from that
                    // type's private field.
                    if (box.GetType().Name == "MessageBoxForm")
                    {
                        timer.Stop();
                        said = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        ((Button)box.Controls[0]).PerformClick();
                        // Only the first box found is answered; the timer is already stopped.
                        return;
                    }
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            // Stays null when no box opened during the action, which
            // StoredPortOpensAtStartWithAutoOpen relies on.
            return said;
        }

        internal Form1 Start()
        {
            this.form = new Form1();
            this.form.Show();
            Timer timer2 = (Timer)Get(this.form, "timer2");
            // timer2 reaching 3000 ms marks the end of the fade-in; StartFadesInAndWritesDefaults
            // then finds an opacity of 1.0.
            PumpUntil(() => timer2.Interval == 3000, 5000);
            return this.form;
        }

        [Test]
        public void StartFadesInAndWritesDefaults()
        {
            Form1 form = this.Start();
            Assert.AreEqual(3000, ((Timer)Get(form, "timer2")).Interval);
            Assert.AreEqual(1.0, form.Opacity);
            Assert.IsTrue(form.Visible);
            Assert.AreEqual("PELROREN V1.4", form.Text);
            RegistryKey key = Registry.LocalMachine.OpenSubKey(TreePath);
            // The form writes its defaults as strings at the first start.
            Assert.AreEqual("True", key.GetValue("LED"));
            Assert.AreEqual("0", key.GetValue("MuteMOD"));
            Assert.AreEqual("0", key.GetValue("TargetDevAddr"));
        }

        [Test]
        public void VolumeSetByAnotherProgramReachesTheForm()
        {
            Form1 form = this.Start();
            this.volume.MasterVolumeLevelScalar = 0.3f;
            // No messages are pumped, so the form must already hold the new value when the setter
            // returns; the scalar 0.3 reads as 300.
            Assert.AreEqual(300, Get(form, "CurrentVolumeValue"));
            this.volume.Mute = true;
            Assert.IsTrue(((CheckBox)Get(form, "Volum_Mute")).Checked);
        }

        [Test]
        public void OptionsAreStoredAndRestoredAtTheNextStart()
        {
            Form1 form = this.Start();
            ((CheckBox)Get(form, "AutoRun")).Checked = true;
            ((CheckBox)Get(form, "AutoOpenCOM")).Checked = true;
            ((CheckBox)Get(form, "LED_EN")).Checked = false;
            ((RadioButton)Get(form, "MuteMOD2")).Checked = true;
            ((NumericUpDown)Get(form, "Value_Step")).Value = 5;
            ((DomainUpDown)Get(form, "TargetDevAddr")).SelectedItem = "A";
            ((CheckBox)Get(form, "AutoHide")).Checked = true;
            // Opened writable so that a bad step can be written before the third start.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(TreePath, true);
            RegistryKey run = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Each option is written as soon as its control changes, without saving or closing the
            // form.
            Assert.AreEqual(new object[] { "True", "True", "False", "1", "5", "A", "True" }, new object[] { key.GetValue("AutoRun"), key.GetValue("AutoOpenCOM"), key.GetValue("LED"), key.GetValue("MuteMOD"), key.GetValue("Step"), key.GetValue("TargetDevAddr"), key.GetValue("AutoHide") });
            Assert.AreEqual(Application.ExecutablePath, run.GetValue("CaldeRa"));
            ((CheckBox)Get(form, "AutoOpenCOM")).Checked = false;
            // Only the form is disposed. SetUp does not run again, so the next start reads the
            // values stored above.
            this.TearDown();

            form = this.Start();
            // The stored auto-hide option hides the form by itself within 2 s.
            Assert.IsTrue(PumpUntil(() => !form.Visible, 2000));
            Assert.IsTrue(((CheckBox)Get(form, "AutoRun")).Checked);
            Assert.IsFalse(((CheckBox)Get(form, "LED_EN")).Checked);
            Assert.IsTrue(((RadioButton)Get(form, "MuteMOD2")).Checked);
            Assert.AreEqual(5, ((NumericUpDown)Get(form, "Value_Step")).Value);
            // The test expects the stored address "A" to come back as the number 10.
            Assert.AreEqual(10, Get(form, "ZENDATIX115_DevAddr"));
            ((CheckBox)Get(form, "AutoRun")).Checked = false;
            // Unchecking the option deletes the startup entry at once; the key opened earlier
            // still reads the live value.
            Assert.IsNull(run.GetValue("CaldeRa"));
            key.SetValue("Step", "12");
            this.TearDown();

            form = this.Start();
            // The test expects a stored step of 12 to be replaced by 1 at start.
            Assert.AreEqual(1, ((NumericUpDown)Get(form, "Value_Step")).Value);
        }

        [Test]
        public void TrayShowsAndHidesTheWindowAndClosingHidesIt()
        {
            Form1 form = this.Start();
            ToolStripMenuItem showMain = (ToolStripMenuItem)Get(form, "ShowMain");
            // The same menu item toggles visibility, and its text names the next action.
            showMain.PerformClick();
            Assert.IsFalse(form.Visible);
            Assert.AreEqual("(&S)显示窗口", showMain.Text);
            NotifyIcon icon = (NotifyIcon)Get(form, "notifyIcon1");
            // NotifyIcon's protected handler is invoked directly with a two-click left-button
            // event, since no real click can reach the tray icon.
            typeof(NotifyIcon).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
            Assert.IsTrue(form.Visible);
            Assert.AreEqual("(&H)隐藏窗口", showMain.Text);
            // Closing hides the form and keeps it alive, so its fields can still be read.
            form.Close();
            Assert.IsFalse(form.Visible);
            Assert.IsFalse(form.IsDisposed);
            Assert.AreEqual("(&S)显示窗口", showMain.Text);
        }
    }
}
