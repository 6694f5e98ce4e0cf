/*
 * Tests the serial side of Form1 against a Python script that plays the controller on a serial
 * device path. Device starts the script, queues every line it prints on a reader thread and sends
 * key names on its standard input. Each test opens the form's port, sends keys and checks the
 * volume, the mute state and the LED lines the script reports. The form's data handler is raised
 * directly by Press after bytes arrive, so its effects are visible as soon as Press returns.
 */
namespace CaldeRa.Tests
{
    using CoreAudioApi;
    using Microsoft.Win32;
    using NUnit.Framework;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Reflection;
    using System.Windows.Forms;

    // The ZENDATIX115 stand-in (stubs/zendatix115/zendatix115.py), run as a process.
    internal class Device : IDisposable
    {
        /// <summary>
        /// Every Device uses this one path, so a Device must be disposed before the next one
        /// starts.
        /// </summary>
        internal const string Port = "/dev/ttyUSB8";
        private Process process;
        /// <summary>
        /// Filled on the process's output thread and emptied on the test thread, so both sides lock
        /// it.
        /// </summary>
        private Queue<string> lines = new Queue<string>();

        internal Device()
        {
            // Found by walking four folders up from the test binaries to the source tree.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/zendatix115/zendatix115.py");
            ProcessStartInfo info = new ProcessStartInfo("python3", script + " " + Port);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            this.process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so that no early line, such as
            // the ready message, is lost.
            this.process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                lock (this.lines)
                {
                    this.lines.Enqueue(e.Data);
                }
            };
            this.process.BeginOutputReadLine();
        }

        internal void Press(string key)
        {
            // One key per line; the flush sends it at once rather than when the buffer fills.
            this.process.StandardInput.WriteLine(key);
            this.process.StandardInput.Flush();
        }

        // The next line the device prints, or null when none comes in time.
        internal string Next(int milliseconds)
        {
            // Pumping messages while waiting keeps the form's timers running, so LED output can
            // arrive meanwhile.
            Form1Tests.PumpUntil(() => this.lines.Count > 0, milliseconds);
            lock (this.lines)
            {
                return this.lines.Count > 0 ? this.lines.Dequeue() : null;
            }
        }

        // Skips the lines before the first one that is expected; false when it never comes.
        internal bool WaitFor(string expected, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string line;
            // The remaining time is recomputed on each pass, never less than 1 ms. With a budget
            // of 2000 ms and 1500 ms spent, the next wait is at most 500 ms. A null line means the
            // time ran out.
            while ((line = this.Next(Math.Max(1, milliseconds - (int)watch.ElapsedMilliseconds))) != null)
            {
                if (line == expected)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            // Signals the script through the system kill command, then waits for it to end, so the
            // next Device starts only after this one has gone.
            Process.Start("kill", this.process.Id.ToString()).WaitForExit();
            this.process.WaitForExit();
        }
    }

    [TestFixture]
    public class SerialPortTests
    {
        /// <summary>
        /// Shares that fixture's SetUp and TearDown: cleared options, half volume, unmuted, and the
        /// form it started.
        /// </summary>
        private Form1Tests form1Tests = new Form1Tests();
        private Device device;
        private AudioMeterInformation meter;
        private AudioEndpointVolume endpoint;

        [SetUp]
        public void SetUp()
        {
            this.form1Tests.SetUp();
            MMDevice audio = new MMDeviceEnumerator().GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            this.meter = audio.AudioMeterInformation;
            this.endpoint = audio.AudioEndpointVolume;
            // Both channel peaks start at zero, so no peak reading comes from an earlier test.
            this.meter.PeakValues[0] = this.meter.PeakValues[1] = 0f;
            this.device = new Device();
            // The script's first line confirms that the port exists before the form looks for it.
            Assert.AreEqual("ready on " + Device.Port, this.device.Next(5000));
        }

        [TearDown]
        public void TearDown()
        {
            this.form1Tests.TearDown();
            this.device.Dispose();
        }

        private static T Get<T>(Form1 form, string name)
        {
            return (T)Form1Tests.Get(form, name);
        }

        private Form1 StartAndOpen()
        {
            Form1 form = this.form1Tests.Start();
            Get<ComboBox>(form, "PortList").Text = Device.Port;
            Get<Button>(form, "PortSW").PerformClick();
            // PerformClick returns only after the click handler has opened the port.
            Assert.IsTrue(Get<SerialPort>(form, "serialPort1").IsOpen);
            return form;
        }

        // Mono does not raise DataReceived: the port's own event is raised here as Windows does.
        private void Press(Form1 form, string key)
        {
            SerialPort port = Get<SerialPort>(form, "serialPort1");
            this.device.Press(key);
            // Waits up to 2 s for the key's bytes to reach the port's input buffer before the
            // handler is raised.
            Assert.IsTrue(Form1Tests.PumpUntil(() => port.BytesToRead > 0, 2000));
            // The event arguments are built through a non-public constructor with
            // SerialData.Chars. OnDataReceived is then invoked, so the form's handler runs
            // synchronously on the test thread.
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new object[] { args });
        }

        private static int Volume(Form1 form)
        {
            // Read as an int, so 0.5 at start gives 500.
            return Get<int>(form, "CurrentVolumeValue");
        }

        [Test]
        public void PortOpensShowsTheVolumeAndCloses()
        {
            Form1 form = this.StartAndOpen();
            Assert.AreEqual("关闭串口", Get<Button>(form, "PortSW").Text);
            Assert.IsFalse(Get<ComboBox>(form, "PortList").Enabled);
            Assert.AreEqual(Device.Port, Registry.LocalMachine.OpenSubKey(@"Software\ZENDATIX\CaldeRa\").GetValue("PortName"));
            // Opening sends the first LED line at the default address 0: brightness 31 and 8 of 16
            // marks for a volume of 500.
            Assert.AreEqual("addr 0 lum 31 ########........", this.device.Next(2000));
            Get<Button>(form, "PortSW").PerformClick();
            // Closing sends a blank line at brightness 0 before the port is closed.
            Assert.AreEqual("addr 0 lum 0 ................", this.device.Next(2000));
            Assert.IsFalse(Get<SerialPort>(form, "serialPort1").IsOpen);
            Assert.AreEqual("打开串口", Get<Button>(form, "PortSW").Text);
        }

        [Test]
        public void MissingPortGivesItsMessageAndDroppingTheListRefreshesIt()
        {
            Form1 form = this.form1Tests.Start();
            ComboBox portList = Get<ComboBox>(form, "PortList");
            portList.Text = Device.Port;
            // Killing the script removes the port, so the next click hits a missing device.
            this.device.Dispose();
            string said = Form1Tests.ClickOkOn(() => Get<Button>(form, "PortSW").PerformClick());
            Assert.AreEqual("串口" + Device.Port + "不存在!", said);
            Assert.IsFalse(Get<SerialPort>(form, "serialPort1").IsOpen);
            Assert.AreEqual("打开串口", Get<Button>(form, "PortSW").Text);
            // Dropping the list down and back refreshes the port names, which the two checks
            // before and after the restart rely on.
            portList.DroppedDown = true;
            portList.DroppedDown = false;
            Assert.IsFalse(portList.Items.Contains(Device.Port));
            this.device = new Device();
            Assert.AreEqual("ready on " + Device.Port, this.device.Next(5000));
            portList.DroppedDown = true;
            portList.DroppedDown = false;
            Assert.IsTrue(portList.Items.Contains(Device.Port));
        }

        [Test]
        public void StoredPortOpensAtStartWithAutoOpen()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZENDATIX\CaldeRa\");
            key.SetValue("PortName", "/dev/ttyUSB7");
            key.SetValue("AutoOpenCOM", "True");
            Form1 form = null;
            // A stored port that does not exist is expected to start with no message box and the
            // port left closed.
            Assert.IsNull(Form1Tests.ClickOkOn(() => form = this.form1Tests.Start()));
            Assert.IsFalse(Get<SerialPort>(form, "serialPort1").IsOpen);
            this.form1Tests.TearDown();
            key.SetValue("PortName", Device.Port);
            form = this.form1Tests.Start();
            Assert.IsTrue(Get<SerialPort>(form, "serialPort1").IsOpen);
            Assert.AreEqual("addr 0 lum 31 ########........", this.device.Next(2000));
        }

        [Test]
        public void ControllerKeysChangeVolumeAndMute()
        {
            Form1 form = this.StartAndOpen();
            // Drops the LED line sent on opening, so later waits only see lines caused by keys.
            this.device.Next(2000);
            Get<NumericUpDown>(form, "Value_Step").Value = 9;
            this.Press(form, "right");
            this.Press(form, "right");
            // With a step of 9, each press moves the volume by 90: 500 + 90 + 90 = 680, shown with
            // 10 marks.
            Assert.AreEqual(680, Volume(form));
            Assert.IsTrue(this.device.WaitFor("addr 0 lum 31 ##########......", 2000));
            this.Press(form, "left");
            Assert.AreEqual(590, Volume(form));
            Assert.IsTrue(this.device.WaitFor("addr 0 lum 31 #########.......", 2000));
            // The key is addressed to device 1, while the form listens to address 0, so the volume
            // stays at 590.
            this.Press(form, "right 1");
            Assert.AreEqual(590, Volume(form));
            this.Press(form, "down");
            Assert.IsTrue(this.endpoint.Mute);
            Assert.IsTrue(this.device.WaitFor("addr 0 lum 0 ................", 2000));
            // In the default mute mode, a volume key while muted changes nothing.
            this.Press(form, "right");
            Assert.AreEqual(590, Volume(form));
            Assert.IsTrue(this.endpoint.Mute);
            Get<RadioButton>(form, "MuteMOD2").Checked = true;
            // In the second mute mode, the same key unmutes and steps the volume from 590 to 680.
            this.Press(form, "right");
            Assert.AreEqual(680, Volume(form));
            Assert.IsFalse(this.endpoint.Mute);
            this.Press(form, "down");
            // Two presses toggle mute on and off again.
            this.Press(form, "down");
            Assert.IsFalse(this.endpoint.Mute);
            Assert.IsTrue(this.device.WaitFor("addr 0 lum 31 ##########......", 2000));
        }

        [Test]
        public void LedShowsPeaksAfterThreeSecondsAndStopsWhenOff()
        {
            Form1 form = this.form1Tests.Start();
            // Chosen before opening, so every LED line carries address 3, and keys must be
            // addressed to 3.
            Get<DomainUpDown>(form, "TargetDevAddr").SelectedItem = "3";
            Get<ComboBox>(form, "PortList").Text = Device.Port;
            Get<Button>(form, "PortSW").PerformClick();
            Assert.AreEqual("addr 3 lum 31 ########........", this.device.Next(2000));
            this.meter.PeakValues[0] = 0.5f;
            this.meter.PeakValues[1] = 0.25f;
            this.Press(form, "right 3");
            Stopwatch unchanged = Stopwatch.StartNew();
            // The volume line holds for about 3 s after a key, then the peaks take over: a left
            // peak of 0.5 is shown as brightness 15 with 8 marks.
            Assert.IsTrue(this.device.WaitFor("addr 3 lum 15 ########........", 4000));
            Assert.That(unchanged.ElapsedMilliseconds, Is.InRange(2800, 3800));
            // The test expects the peak bars to show 49 and 24 for peaks of 0.5 and 0.25.
            Assert.AreEqual(49, Get<ProgressBar>(form, "LeftPeak").Value);
            Assert.AreEqual(24, Get<ProgressBar>(form, "RightPeak").Value);
            this.meter.PeakValues[0] = 0.75f;
            // A left peak of 0.75 is shown within 1 s as brightness 23 with 12 marks.
            Assert.IsTrue(this.device.WaitFor("addr 3 lum 23 ############....", 1000));
            Get<CheckBox>(form, "LED_EN").Checked = false;
            // Switching the LED off sends one blank line.
            Assert.IsTrue(this.device.WaitFor("addr 3 lum 0 ................", 1000));
            this.Press(form, "right 3");
            // Keys still work with the LED off: two presses at the default step move the volume
            // from 500 to 520.
            Assert.AreEqual(520, Volume(form));
            // With the LED off, a volume change sends no line within 1 s.
            Assert.AreEqual(null, this.device.Next(1000));
        }

        [Test]
        public void QuitFadesOutClearsTheLedAndClosesThePort()
        {
            Form1 form = this.StartAndOpen();
            SerialPort port = Get<SerialPort>(form, "serialPort1");
            List<double> opacities = new List<double>();
            Timer watch = new Timer();
            watch.Interval = 20;
            // Ticks while the quit handler runs, sampling the opacity during the fade-out.
            watch.Tick += delegate { opacities.Add(form.Opacity); };
            watch.Start();
            // Returns only after the fade-out has finished and the form is disposed.
            Get<Button>(form, "QuitApp").PerformClick();
            watch.Dispose();
            // At least one sample between 0 and 0.9 shows that the form faded in steps rather than
            // closing at once.
            Assert.IsTrue(opacities.Exists(o => o > 0.0 && o < 0.9));
            Assert.IsTrue(form.IsDisposed);
            Assert.IsFalse(port.IsOpen);
            Assert.IsTrue(this.device.WaitFor("addr 0 lum 0 ................", 2000));
        }
    }
}
