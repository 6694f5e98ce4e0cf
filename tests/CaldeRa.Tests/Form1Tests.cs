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
            Registry.LocalMachine.DeleteSubKeyTree(TreePath, false);
            this.volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia).AudioEndpointVolume;
            this.volume.MasterVolumeLevelScalar = 0.5f;
            this.volume.Mute = false;
        }

        [TearDown]
        public void TearDown()
        {
            if (this.form != null)
            {
                this.form.Dispose();
                this.form = null;
            }
        }

        internal static object Get(Form1 form, string name)
        {
            return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);
        }

        internal static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return done();
        }

        // Clicks OK on the message box that the action shows, as a user does; returns its text.
        internal static string ClickOkOn(Action action)
        {
            string said = null;
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                {
                    if (box.GetType().Name == "MessageBoxForm")
                    {
                        timer.Stop();
                        said = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        ((Button)box.Controls[0]).PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            return said;
        }

        internal Form1 Start()
        {
            this.form = new Form1();
            this.form.Show();
            Timer timer2 = (Timer)Get(this.form, "timer2");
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
            Assert.AreEqual("True", key.GetValue("LED"));
            Assert.AreEqual("0", key.GetValue("MuteMOD"));
            Assert.AreEqual("0", key.GetValue("TargetDevAddr"));
        }

        [Test]
        public void VolumeSetByAnotherProgramReachesTheForm()
        {
            Form1 form = this.Start();
            this.volume.MasterVolumeLevelScalar = 0.3f;
            Assert.AreEqual(300, Get(form, "CurrentVolumeValue"));
            this.volume.Mute = true;
            Assert.IsTrue(((CheckBox)Get(form, "Volum_Mute")).Checked);
        }
    }
}
