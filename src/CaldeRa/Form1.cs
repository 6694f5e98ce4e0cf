/*
 * Keeps the default playback device's master volume in step with an external LED bar on a serial
 * port, runs as a tray window and stores its settings under a local-machine registry key. Volume
 * changes come from the form's buttons, from button bytes read off the port, or from other
 * programs through the Core Audio volume notification. Each change shows the volume bar on the
 * LEDs and restarts timer2. After the 3-second hold, timer2 hands over to timer1, which polls the
 * peak meter every 50 ms. timer2 also serves as a 10 ms fade timer for opacity at startup and
 * exit. Closing and Listening let the UI thread close the port while a receive pass is still in
 * progress.
 */
namespace CaldeRa
{
    using CoreAudioApi;
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public class Form1 : Form
    {
        /// <summary>
        /// Nothing else in the class reads this builder.
        /// </summary>
        private StringBuilder builder = new StringBuilder();
        private IContainer components;
        /// <summary>
        /// Target address on the serial bus, from 0 to 10. It is sent as the last byte of every LED
        /// frame and matched against the high nibble of each received byte.
        /// </summary>
        private byte ZENDATIX115_DevAddr;
        /// <summary>
        /// Set only by the two quit handlers. It decides whether FormClosing really shuts down or
        /// just hides the window to the tray.
        /// </summary>
        private bool exit = false;
        /// <summary>
        /// Default render endpoint for multimedia, chosen once in the constructor; volume, mute and
        /// peak meters are all read from it.
        /// </summary>
        private MMDevice device;
        /// <summary>
        /// Volume on a 0..MaxVolume scale, for example 0.53 scalar becomes 530. It is shared by the
        /// notification handler, Volume() and the timers.
        /// </summary>
        private static int CurrentVolumeValue = 0;
        /// <summary>
        /// Raised while the port is being closed so that serialPort1_DataReceived skips its work.
        /// </summary>
        private bool Closing;
        private Point Center;
        private string CurrentPortName;
        private int left = 0;
        private Panel Debug;
        private GroupBox Options;
        private GroupBox Value;
        private GroupBox VolumConctrl;
        /// <summary>
        /// Volume is scaled to integers out of 1000, so one step of Value_Step is 10 units, or 1
        /// percent.
        /// </summary>
        private int MaxVolume = 1000;
        private CheckBox OpacityFallow;
        private CheckBox LED_EN;
        /// <summary>
        /// True while a receive pass is running. Closing code spins on it before calling
        /// serialPort1.Close().
        /// </summary>
        private bool Listening;
        private int down = 0;
        /// <summary>
        /// Window handle captured in Form1_Load and handed to SetForegroundWindow when the window
        /// is shown again.
        /// </summary>
        public IntPtr han;
        private PictureBox pictureBox1;
        private ProgressBar LeftPeak;
        private ProgressBar RightPeak;
        private int right = 0;
        /// <summary>
        /// Index of the checked mute radio button, equal to its Tag: 0, 1 or 2. Volume() uses it to
        /// decide how a volume change behaves while muted.
        /// </summary>
        private static int MuteMOD = 0;
        private string temp;
        /// <summary>
        /// Settings subkey opened or created under HKEY_LOCAL_MACHINE by RegGetValue and
        /// RegSetValue.
        /// </summary>
        private static string treePath = @"Software\ZENDATIX\CaldeRa\";
        private int up = 0;
        private SerialPort serialPort1;
        private ComboBox PortList;
        private Button Volume_Up;
        private Button Volum_Down;
        private CheckBox AutoRun;
        private CheckBox AutoOpenCOM;
        private CheckBox AutoHide;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem ShowMain;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem Quit;
        private NotifyIcon notifyIcon1;
        private CheckBox Volum_Mute;
        private Button QuitApp;
        private RadioButton MuteMOD1;
        private RadioButton MuteMOD2;
        private RadioButton MuteMOD3;
        private GroupBox MuteOption;
        private System.Windows.Forms.Timer timer1;
        private Label label1;
        private NumericUpDown Value_Step;
        private Button PortSW;
        private Label label2;
        private DomainUpDown TargetDevAddr;
        private System.Windows.Forms.Timer timer2;
        private Panel User;
        [DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetForegroundWindow();

        public Form1()
        {
            // Controls must exist before the rest of the constructor runs, because the
            // notification handler touches Volum_Mute, timer2 and serialPort1.
            this.InitializeComponent();
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            this.device = enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            CurrentVolumeValue = (int)(this.device.AudioEndpointVolume.MasterVolumeLevelScalar * this.MaxVolume);
            // The event is raised on a Core Audio thread, which is why the handler marshals itself
            // onto the UI thread.
            this.device.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(this.AudioEndpointVolume_OnVolumeNotification);
            base.Deactivate += new EventHandler(this.Form1_Deactivate);
        }
        /// <summary>
        /// Re-enters itself through Invoke when called off the UI thread, then reads the new level.
        /// Example: MasterVolume 0.42 gives CurrentVolumeValue 420.
        /// </summary>
        private void AudioEndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new AudioEndpointVolumeNotificationDelegate(this.AudioEndpointVolume_OnVolumeNotification), data);
            }
            else
            {
                CurrentVolumeValue = (int)(data.MasterVolume * this.MaxVolume);
                // Levels of 5 or less out of 1000 count as silent, and the LEDs are left alone for
                // them.
                if (!this.Volum_Mute.Checked && (CurrentVolumeValue > 5))
                {
                    // Turning timer2 off and on again restarts its 3-second countdown, so the
                    // volume bar stays up for a full hold after the latest change.
                    this.timer2.Enabled = false;
                    this.timer2.Enabled = true;
                    if (this.serialPort1.IsOpen)
                    {
                        this.Dis_Volume();
                    }
                }
                // Mute state is read back from the device, so mute changes made in other programs
                // are reflected in the checkbox.
                this.Volum_Mute.Checked = this.GetMute();
            }
        }

        private void AutoHide_CheckedChanged(object sender, EventArgs e)
        {
            this.RegSetValue("AutoHide", this.AutoHide.Checked.ToString());
        }

        private void AutoOpenCOM_CheckedChanged(object sender, EventArgs e)
        {
            this.RegSetValue("AutoOpenCOM", this.AutoOpenCOM.Checked.ToString());
        }

        private void AutoRun_CheckedChanged(object sender, EventArgs e)
        {
            // Registers or removes the Run entry first, then records the choice in the settings
            // key.
            this.SetAutoRun(this.AutoRun.Checked);
            this.RegSetValue("AutoRun", this.AutoRun.Checked.ToString());
        }

        /// <summary>
        /// Queued with BeginInvoke from Form1_Load, so it runs after Load has set Opacity to 0. The
        /// hidden window is then left at full opacity for when it is shown later.
        /// </summary>
        public void delay()
        {
            this.Hide();
            base.Opacity = 1.0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Goes through SendLED, so nothing is sent while LED_EN is unchecked.
        /// </summary>
        private void Dis_Cls()
        {
            this.SendLED(0, 0);
        }

        /// <summary>
        /// Sends an all-off frame directly, without the LED_EN check in SendLED. This is how the
        /// bar still gets cleared right after LED display is turned off.
        /// </summary>
        private void Dis_Cls_F()
        {
            byte[] buf = new byte[] { 0xa3, 0, 0, 0, this.ZENDATIX115_DevAddr };
            if (this.serialPort1.IsOpen)
            {
                try
                {
                    this.serialPort1.Write(buf, 0, 5);
                }
                catch { }
            }
        }

        /// <summary>
        /// Draws the master peak as a bar filling from the top bit down, with brightness that
        /// follows the peak.
        /// </summary>
        private void Dis_Peak()
        {
            byte lum = 0x1f;
            // Convert.ToByte rounds the scaled peak, and the mask keeps it within 5 bits. Example:
            // peak 0.5 gives 15, and 15 | 1 stays 15. Peak 1.0 gives 30, then 31.
            lum = (byte)(lum & Convert.ToByte(30.0 * this.device.AudioMeterInformation.MasterPeakValue));
            // Forcing bit 0 keeps the brightness at 1 or more.
            lum = (byte)(lum | 1);
            ushort led_data = 0;
            // Number of lit segments out of 16. Example: peak 0.5 gives 8, so led_data becomes
            // 0xFF00.
            ushort i = (ushort)(16.0 * this.device.AudioMeterInformation.MasterPeakValue);
            for (ushort n = 0; n < i; n++)
            {
                led_data = (ushort)(led_data | (0x8000 >> n));
            }
            // With no segments lit, brightness drops to 0x10 and only the top segment is shown,
            // set on the next line.
            if (led_data == 0)
            {
                lum = 0x10;
            }
            led_data = (ushort)(led_data | 0x8000);
            this.SendLED(lum, led_data);
        }

        /// <summary>
        /// Left-channel bar split over both data bytes: L_valume is 0..8, taken from LeftPeak
        /// relative to its Maximum.
        /// </summary>
        private void Dis_PeakLR()
        {
            byte lum = 0x1f;
            lum = (byte)(lum & Convert.ToByte(30.0 * this.device.AudioMeterInformation.MasterPeakValue));
            lum = (byte)(lum | 1);
            byte L_valume = (byte)(8.0 * this.LeftPeak.Value / this.LeftPeak.Maximum);
            byte LED_DatH = 0;
            byte LED_DatL = 0;
            // Sets the top L_valume+1 bits of one byte. Example: L_valume 3 gives 0xF0 here and
            // 0x07 from the loop below. At 8, the shift past bit 7 adds nothing, so the byte is
            // 0xFF.
            for (byte i = 0; i < (L_valume + 1); i++)
            {
                LED_DatH = (byte)(LED_DatH | (0x80 >> i));
            }
            if (L_valume == 8)
            {
                LED_DatL = (byte)(LED_DatL | 1);
            }
            for (byte j = 0; j < L_valume; j++)
            {
                LED_DatL = (byte)(LED_DatL | (1 << j));
            }
            // An empty level, 0x80 with 0x00, is shown dimmed at 0x10, as in Dis_Peak.
            if ((LED_DatL == 0) && (LED_DatH == 0x80))
            {
                lum = 0x10;
            }
            this.SendLED(lum, LED_DatL, LED_DatH);
        }

        /// <summary>
        /// Volume bar at full brightness. Example: 500 of 1000 gives 8 segments, 0xFF00, and 1000
        /// gives 0xFFFF.
        /// </summary>
        private void Dis_Volume()
        {
            ushort data = 0;
            ushort i = (ushort)(16f * CurrentVolumeValue / this.MaxVolume);
            for (ushort j = 0; j < i; j++)
            {
                data = (ushort)(data | (0x8000 >> j));
            }
            this.SendLED(0x1f, data);
        }

        /// <summary>
        /// With AutoHide on, the window goes to the tray whenever it loses focus. The tray menu
        /// caption is updated to match.
        /// </summary>
        private void Form1_Deactivate(object sender, EventArgs e)
        {
            if (this.AutoHide.Checked)
            {
                this.Hide();
            }
            this.ShowMain.Text = this.Visible ? "(&H)隐藏窗口" : "(&S)显示窗口";
        }

        /// <summary>
        /// Without the exit flag, closing only hides the window and cancels the close.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!this.exit)
            {
                this.Visible = false;
                e.Cancel = true;
                this.ShowMain.Text = this.Visible ? "(&H)隐藏窗口" : "(&S)显示窗口";
            }
            else
            {
                // timer1 must stop so its opacity updates don't fight the fade-out that timer2
                // runs at a 10 ms interval.
                this.timer1.Enabled = false;
                this.timer2.Enabled = false;
                this.timer2.Interval = 10;
                this.timer2.Enabled = true;
                // DoEvents lets timer2 ticks run while this handler waits. timer2 sets Opacity to
                // 0 once the window is hidden, which ends the loop.
                while (base.Opacity > 0.0)
                {
                    Application.DoEvents();
                }
                this.timer2.Enabled = false;
                if (this.serialPort1.IsOpen)
                {
                    // Clears the LEDs before closing so the bar is not left lit.
                    this.Dis_Cls();
                    this.Closing = true;
                    // The receive thread may be blocked in Invoke waiting for the UI thread.
                    // DoEvents lets that call run so Listening can fall back to false; a plain
                    // wait here would deadlock.
                    while (this.Listening)
                    {
                        Application.DoEvents();
                    }
                    this.serialPort1.Close();
                    this.Closing = false;
                }
            }
        }

        /// <summary>
        /// Restores every saved setting. Checkbox setters fire their CheckedChanged handlers, which
        /// write the same values back to the registry.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.han = base.Handle;
            this.GetVolume();
            this.Volum_Mute.Checked = this.GetMute();
            this.Center = this.Location;
            this.AutoRun.Checked = bool.Parse((RegGetValue("AutoRun", "False")).ToString());
            this.AutoHide.Checked = bool.Parse((RegGetValue("AutoHide", "false")).ToString());
            this.AutoOpenCOM.Checked = bool.Parse((RegGetValue("AutoOpenCOM", "false")).ToString());
            this.LED_EN.Checked = bool.Parse((RegGetValue("LED", "true")).ToString());
            // The saved value indexes GetMuteMOD(), so it must be 0, 1 or 2.
            MuteMOD = int.Parse((RegGetValue("MuteMOD", "0")).ToString());
            this.GetMuteMOD()[MuteMOD].Checked = true;
            // Fills the address spinner with hex strings from "A" down to "0", matching the 0..10
            // range enforced in TargetDevAddr_SelectedItemChanged.
            int i = 10;
            while (i >= 0)
            {
                this.TargetDevAddr.Items.Add(i.ToString("X"));
                i--;
            }
            // The stored address is parsed as hexadecimal, so "A" becomes 10.
            this.ZENDATIX115_DevAddr = Convert.ToByte(Convert.ToInt16((RegGetValue("TargetDevAddr", "0")).ToString(), 16));
            this.TargetDevAddr.SelectedIndex = this.TargetDevAddr.Items.IndexOf(this.ZENDATIX115_DevAddr.ToString("X"));
            this.PortList.Items.Clear();
            this.PortList.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            // With no ports found, a placeholder item is added and CurrentPortName is set to the
            // "NULL" marker, which blocks auto-open below.
            if (this.PortList.Items.Count == 0)
            {
                this.PortList.Items.Add("点击刷新");
                this.CurrentPortName = "NULL";
            }
            this.temp = (RegGetValue("PortName", "NULL")).ToString();
            // The list is DropDownList style. An empty Text after this assignment is treated as
            // the saved port not being among the listed ports.
            this.PortList.Text = this.temp;
            this.CurrentPortName = (this.CurrentPortName == "NULL" || this.PortList.Text == "") ? "NULL" : this.PortList.Text;
            if (this.PortList.Text == "")
            {
                this.PortList.Text = this.PortList.Items[0].ToString();
            }
            this.temp = (RegGetValue("Step", "1")).ToString();
            // A stored step outside the spinner's 1..9 range falls back to 1.
            if ((Convert.ToDecimal(this.temp) <= this.Value_Step.Maximum) && (Convert.ToDecimal(this.temp) >= this.Value_Step.Minimum))
            {
                this.Value_Step.Value = Convert.ToDecimal(this.temp);
            }
            else
            {
                this.Value_Step.Value = 1M;
            }
            if (this.AutoOpenCOM.Checked && (this.CurrentPortName != "NULL"))
            {
                this.PortSW.PerformClick();
            }
            // Also attached in InitializeComponent.
            this.serialPort1.DataReceived += new SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // With AutoHide, the window is hidden by delay() after Load finishes. Otherwise timer2
            // is switched to its 10 ms fade-in mode.
            if (this.AutoHide.Checked)
            {
                this.BeginInvoke(new ThreadStart(this.delay));
            }
            else
            {
                this.timer2.Interval = 10;
            }
            this.ShowMain.Text = this.Visible ? "(&H)隐藏窗口" : "(&S)显示窗口";
            this.timer2.Enabled = true;
            this.timer1.Enabled = false;
            // Starts fully transparent; the timer2 fade raises it to 1.0.
            base.Opacity = 0.0;
        }

        private bool GetMute()
        {
            return this.device.AudioEndpointVolume.Mute;
        }

        private RadioButton[] GetMuteMOD()
        {
            return new RadioButton[] { this.MuteMOD1, this.MuteMOD2, this.MuteMOD3 };
        }

        /// <summary>
        /// Returns bit DN of DATA as 0 or 1. Example: getBit(0x26, 1) returns 1 and getBit(0x26, 0)
        /// returns 0.
        /// </summary>
        private int getBit(byte DATA, int DN)
        {
            return (((DATA >> DN) & 1) <= 0) ? 0 : 1;
        }

        private void GetVolume()
        {
            CurrentVolumeValue = (int)(this.device.AudioEndpointVolume.MasterVolumeLevelScalar * this.MaxVolume);
        }

        /// <summary>
        /// Builds the layout and wires the handlers. It sets 4800 baud, timer1 to 50 ms and timer2
        /// to 3000 ms, limits the step spinner to 1..9, and tags the mute radios "0" to "2" with
        /// the third one hidden and disabled. The Debug panel sits at y 331, below the 282-pixel
        /// client height.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.PortList = new System.Windows.Forms.ComboBox();
            this.Volume_Up = new System.Windows.Forms.Button();
            this.Volum_Down = new System.Windows.Forms.Button();
            this.AutoRun = new System.Windows.Forms.CheckBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ShowMain = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.Quit = new System.Windows.Forms.ToolStripMenuItem();
            this.AutoOpenCOM = new System.Windows.Forms.CheckBox();
            this.AutoHide = new System.Windows.Forms.CheckBox();
            this.Volum_Mute = new System.Windows.Forms.CheckBox();
            this.QuitApp = new System.Windows.Forms.Button();
            this.MuteMOD1 = new System.Windows.Forms.RadioButton();
            this.MuteMOD2 = new System.Windows.Forms.RadioButton();
            this.MuteMOD3 = new System.Windows.Forms.RadioButton();
            this.MuteOption = new System.Windows.Forms.GroupBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.Value_Step = new System.Windows.Forms.NumericUpDown();
            this.PortSW = new System.Windows.Forms.Button();
            this.Options = new System.Windows.Forms.GroupBox();
            this.LED_EN = new System.Windows.Forms.CheckBox();
            this.VolumConctrl = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.TargetDevAddr = new System.Windows.Forms.DomainUpDown();
            this.Value = new System.Windows.Forms.GroupBox();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.OpacityFallow = new System.Windows.Forms.CheckBox();
            this.LeftPeak = new System.Windows.Forms.ProgressBar();
            this.RightPeak = new System.Windows.Forms.ProgressBar();
            this.Debug = new System.Windows.Forms.Panel();
            this.User = new System.Windows.Forms.Panel();
            this.contextMenuStrip1.SuspendLayout();
            this.MuteOption.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Value_Step)).BeginInit();
            this.Options.SuspendLayout();
            this.VolumConctrl.SuspendLayout();
            this.Value.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.Debug.SuspendLayout();
            this.User.SuspendLayout();
            this.SuspendLayout();
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 4800;
            this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // PortList
            // 
            this.PortList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.PortList.FormattingEnabled = true;
            this.PortList.Location = new System.Drawing.Point(11, 16);
            this.PortList.Name = "PortList";
            this.PortList.Size = new System.Drawing.Size(54, 20);
            this.PortList.TabIndex = 1;
            this.PortList.DropDown += new System.EventHandler(this.PortList_DropDown);
            // 
            // Volume_Up
            // 
            this.Volume_Up.Location = new System.Drawing.Point(9, 18);
            this.Volume_Up.Name = "Volume_Up";
            this.Volume_Up.Size = new System.Drawing.Size(30, 23);
            this.Volume_Up.TabIndex = 1;
            this.Volume_Up.Text = "+";
            this.Volume_Up.UseVisualStyleBackColor = true;
            this.Volume_Up.Click += new System.EventHandler(this.Volume_Up_Click);
            // 
            // Volum_Down
            // 
            this.Volum_Down.Location = new System.Drawing.Point(111, 18);
            this.Volum_Down.Name = "Volum_Down";
            this.Volum_Down.Size = new System.Drawing.Size(30, 23);
            this.Volum_Down.TabIndex = 3;
            this.Volum_Down.Text = "-";
            this.Volum_Down.UseVisualStyleBackColor = true;
            this.Volum_Down.Click += new System.EventHandler(this.Volume_Down_Click);
            // 
            // AutoRun
            // 
            this.AutoRun.AutoSize = true;
            this.AutoRun.Location = new System.Drawing.Point(6, 17);
            this.AutoRun.Name = "AutoRun";
            this.AutoRun.Size = new System.Drawing.Size(72, 16);
            this.AutoRun.TabIndex = 1;
            this.AutoRun.Text = "自动运行";
            this.AutoRun.UseVisualStyleBackColor = true;
            this.AutoRun.CheckedChanged += new System.EventHandler(this.AutoRun_CheckedChanged);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "欢迎使用 PELROREN V1.0";
            this.notifyIcon1.BalloonTipTitle = "PELROREN";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "PELROREN V1.4";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ShowMain,
            this.toolStripSeparator1,
            this.Quit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(143, 54);
            // 
            // ShowMain
            // 
            this.ShowMain.Name = "ShowMain";
            this.ShowMain.Size = new System.Drawing.Size(142, 22);
            this.ShowMain.Text = "(&S)显示窗口";
            this.ShowMain.Click += new System.EventHandler(this.ShowMain_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(139, 6);
            // 
            // Quit
            // 
            this.Quit.Name = "Quit";
            this.Quit.Size = new System.Drawing.Size(142, 22);
            this.Quit.Text = "(&Q)退出程序";
            this.Quit.Click += new System.EventHandler(this.Quit_Click);
            // 
            // AutoOpenCOM
            // 
            this.AutoOpenCOM.AutoSize = true;
            this.AutoOpenCOM.Location = new System.Drawing.Point(6, 37);
            this.AutoOpenCOM.Name = "AutoOpenCOM";
            this.AutoOpenCOM.Size = new System.Drawing.Size(72, 16);
            this.AutoOpenCOM.TabIndex = 3;
            this.AutoOpenCOM.Text = "自动串口";
            this.AutoOpenCOM.UseVisualStyleBackColor = true;
            this.AutoOpenCOM.CheckedChanged += new System.EventHandler(this.AutoOpenCOM_CheckedChanged);
            // 
            // AutoHide
            // 
            this.AutoHide.AutoSize = true;
            this.AutoHide.Location = new System.Drawing.Point(78, 17);
            this.AutoHide.Name = "AutoHide";
            this.AutoHide.Size = new System.Drawing.Size(72, 16);
            this.AutoHide.TabIndex = 2;
            this.AutoHide.Text = "自动隐藏";
            this.AutoHide.UseVisualStyleBackColor = true;
            this.AutoHide.CheckedChanged += new System.EventHandler(this.AutoHide_CheckedChanged);
            // 
            // Volum_Mute
            // 
            this.Volum_Mute.AutoSize = true;
            this.Volum_Mute.Location = new System.Drawing.Point(51, 22);
            this.Volum_Mute.Name = "Volum_Mute";
            this.Volum_Mute.Size = new System.Drawing.Size(48, 16);
            this.Volum_Mute.TabIndex = 2;
            this.Volum_Mute.Text = "静音";
            this.Volum_Mute.UseVisualStyleBackColor = true;
            this.Volum_Mute.CheckedChanged += new System.EventHandler(this.Volum_Mute_CheckedChanged);
            // 
            // QuitApp
            // 
            this.QuitApp.Location = new System.Drawing.Point(10, 252);
            this.QuitApp.Name = "QuitApp";
            this.QuitApp.Size = new System.Drawing.Size(151, 23);
            this.QuitApp.TabIndex = 4;
            this.QuitApp.Text = "退出音控台";
            this.QuitApp.UseVisualStyleBackColor = true;
            this.QuitApp.Click += new System.EventHandler(this.QuitApp_Click);
            // 
            // MuteMOD1
            // 
            this.MuteMOD1.AutoSize = true;
            this.MuteMOD1.Location = new System.Drawing.Point(6, 17);
            this.MuteMOD1.Name = "MuteMOD1";
            this.MuteMOD1.Size = new System.Drawing.Size(95, 16);
            this.MuteMOD1.TabIndex = 1;
            this.MuteMOD1.TabStop = true;
            this.MuteMOD1.Tag = "0";
            this.MuteMOD1.Text = "无法改变音量";
            this.MuteMOD1.UseVisualStyleBackColor = true;
            this.MuteMOD1.CheckedChanged += new System.EventHandler(this.MuteMOD_CheckedChanged);
            // 
            // MuteMOD2
            // 
            this.MuteMOD2.AutoSize = true;
            this.MuteMOD2.Location = new System.Drawing.Point(6, 33);
            this.MuteMOD2.Name = "MuteMOD2";
            this.MuteMOD2.Size = new System.Drawing.Size(119, 16);
            this.MuteMOD2.TabIndex = 2;
            this.MuteMOD2.TabStop = true;
            this.MuteMOD2.Tag = "1";
            this.MuteMOD2.Text = "改变音量取消静音";
            this.MuteMOD2.UseVisualStyleBackColor = true;
            this.MuteMOD2.CheckedChanged += new System.EventHandler(this.MuteMOD_CheckedChanged);
            // 
            // MuteMOD3
            // 
            this.MuteMOD3.AutoSize = true;
            this.MuteMOD3.Enabled = false;
            this.MuteMOD3.Location = new System.Drawing.Point(6, 49);
            this.MuteMOD3.Name = "MuteMOD3";
            this.MuteMOD3.Size = new System.Drawing.Size(131, 16);
            this.MuteMOD3.TabIndex = 3;
            this.MuteMOD3.TabStop = true;
            this.MuteMOD3.Tag = "2";
            this.MuteMOD3.Text = "可改变音量但仍静音";
            this.MuteMOD3.UseVisualStyleBackColor = true;
            this.MuteMOD3.Visible = false;
            this.MuteMOD3.CheckedChanged += new System.EventHandler(this.MuteMOD_CheckedChanged);
            // 
            // MuteOption
            // 
            this.MuteOption.Controls.Add(this.MuteMOD3);
            this.MuteOption.Controls.Add(this.MuteMOD2);
            this.MuteOption.Controls.Add(this.MuteMOD1);
            this.MuteOption.Location = new System.Drawing.Point(6, 57);
            this.MuteOption.Name = "MuteOption";
            this.MuteOption.Size = new System.Drawing.Size(140, 53);
            this.MuteOption.TabIndex = 4;
            this.MuteOption.TabStop = false;
            this.MuteOption.Text = "静音设置";
            // 
            // timer1
            // 
            this.timer1.Interval = 50;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(77, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 12);
            this.label1.TabIndex = 14;
            this.label1.Text = "步进:";
            // 
            // Value_Step
            // 
            this.Value_Step.Location = new System.Drawing.Point(115, 42);
            this.Value_Step.Maximum = new decimal(new int[] {
            9,
            0,
            0,
            0});
            this.Value_Step.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.Value_Step.Name = "Value_Step";
            this.Value_Step.Size = new System.Drawing.Size(27, 21);
            this.Value_Step.TabIndex = 4;
            this.Value_Step.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.Value_Step.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.Value_Step.ValueChanged += new System.EventHandler(this.Value_Step_ValueChanged);
            // 
            // PortSW
            // 
            this.PortSW.Location = new System.Drawing.Point(77, 15);
            this.PortSW.Name = "PortSW";
            this.PortSW.Size = new System.Drawing.Size(65, 23);
            this.PortSW.TabIndex = 2;
            this.PortSW.Text = "打开串口";
            this.PortSW.UseVisualStyleBackColor = true;
            this.PortSW.Click += new System.EventHandler(this.PortSW_Click);
            // 
            // Options
            // 
            this.Options.Controls.Add(this.AutoOpenCOM);
            this.Options.Controls.Add(this.LED_EN);
            this.Options.Controls.Add(this.AutoHide);
            this.Options.Controls.Add(this.AutoRun);
            this.Options.Controls.Add(this.MuteOption);
            this.Options.Location = new System.Drawing.Point(9, 131);
            this.Options.Name = "Options";
            this.Options.Size = new System.Drawing.Size(152, 115);
            this.Options.TabIndex = 2;
            this.Options.TabStop = false;
            this.Options.Text = "常规选项";
            // 
            // LED_EN
            // 
            this.LED_EN.AutoSize = true;
            this.LED_EN.Location = new System.Drawing.Point(78, 37);
            this.LED_EN.Name = "LED_EN";
            this.LED_EN.Size = new System.Drawing.Size(66, 16);
            this.LED_EN.TabIndex = 4;
            this.LED_EN.Text = "LED显示";
            this.LED_EN.UseVisualStyleBackColor = true;
            this.LED_EN.CheckedChanged += new System.EventHandler(this.LED_EN_CheckedChanged);
            // 
            // VolumConctrl
            // 
            this.VolumConctrl.Controls.Add(this.Volum_Mute);
            this.VolumConctrl.Controls.Add(this.Volum_Down);
            this.VolumConctrl.Controls.Add(this.Volume_Up);
            this.VolumConctrl.Enabled = false;
            this.VolumConctrl.Location = new System.Drawing.Point(1, 24);
            this.VolumConctrl.Name = "VolumConctrl";
            this.VolumConctrl.Size = new System.Drawing.Size(152, 47);
            this.VolumConctrl.TabIndex = 1;
            this.VolumConctrl.TabStop = false;
            this.VolumConctrl.Text = "音量控制";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(7, 46);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(35, 12);
            this.label2.TabIndex = 14;
            this.label2.Text = "地址:";
            // 
            // TargetDevAddr
            // 
            this.TargetDevAddr.Location = new System.Drawing.Point(38, 42);
            this.TargetDevAddr.Name = "TargetDevAddr";
            this.TargetDevAddr.Size = new System.Drawing.Size(27, 21);
            this.TargetDevAddr.TabIndex = 3;
            this.TargetDevAddr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.TargetDevAddr.SelectedItemChanged += new System.EventHandler(this.TargetDevAddr_SelectedItemChanged);
            // 
            // Value
            // 
            this.Value.Controls.Add(this.TargetDevAddr);
            this.Value.Controls.Add(this.label2);
            this.Value.Controls.Add(this.label1);
            this.Value.Controls.Add(this.PortSW);
            this.Value.Controls.Add(this.PortList);
            this.Value.Controls.Add(this.Value_Step);
            this.Value.Location = new System.Drawing.Point(10, 59);
            this.Value.Name = "Value";
            this.Value.Size = new System.Drawing.Size(152, 68);
            this.Value.TabIndex = 1;
            this.Value.TabStop = false;
            this.Value.Text = "参数设置";
            // 
            // timer2
            // 
            this.timer2.Interval = 3000;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox1.Image = global::CaldeRa.Properties.Resources.logo2;
            this.pictureBox1.Location = new System.Drawing.Point(10, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(150, 41);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // OpacityFallow
            // 
            this.OpacityFallow.AutoSize = true;
            this.OpacityFallow.Location = new System.Drawing.Point(26, 77);
            this.OpacityFallow.Name = "OpacityFallow";
            this.OpacityFallow.Size = new System.Drawing.Size(102, 16);
            this.OpacityFallow.TabIndex = 2;
            this.OpacityFallow.Text = "OpacityFallow";
            this.OpacityFallow.UseVisualStyleBackColor = true;
            this.OpacityFallow.CheckedChanged += new System.EventHandler(this.OpacityFallow_CheckedChanged);
            // 
            // LeftPeak
            // 
            this.LeftPeak.Location = new System.Drawing.Point(2, 99);
            this.LeftPeak.Name = "LeftPeak";
            this.LeftPeak.Size = new System.Drawing.Size(151, 9);
            this.LeftPeak.TabIndex = 5;
            // 
            // RightPeak
            // 
            this.RightPeak.Location = new System.Drawing.Point(2, 108);
            this.RightPeak.Name = "RightPeak";
            this.RightPeak.Size = new System.Drawing.Size(151, 9);
            this.RightPeak.TabIndex = 6;
            // 
            // Debug
            // 
            this.Debug.Controls.Add(this.LeftPeak);
            this.Debug.Controls.Add(this.OpacityFallow);
            this.Debug.Controls.Add(this.VolumConctrl);
            this.Debug.Controls.Add(this.RightPeak);
            this.Debug.Enabled = false;
            this.Debug.Location = new System.Drawing.Point(6, 331);
            this.Debug.Name = "Debug";
            this.Debug.Size = new System.Drawing.Size(155, 138);
            this.Debug.TabIndex = 2;
            // 
            // User
            // 
            this.User.Controls.Add(this.pictureBox1);
            this.User.Controls.Add(this.Value);
            this.User.Controls.Add(this.Options);
            this.User.Controls.Add(this.QuitApp);
            this.User.Location = new System.Drawing.Point(-2, 0);
            this.User.Name = "User";
            this.User.Size = new System.Drawing.Size(170, 292);
            this.User.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(167, 282);
            this.Controls.Add(this.User);
            this.Controls.Add(this.Debug);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PELROREN V1.4";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.MuteOption.ResumeLayout(false);
            this.MuteOption.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Value_Step)).EndInit();
            this.Options.ResumeLayout(false);
            this.Options.PerformLayout();
            this.VolumConctrl.ResumeLayout(false);
            this.VolumConctrl.PerformLayout();
            this.Value.ResumeLayout(false);
            this.Value.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.Debug.ResumeLayout(false);
            this.Debug.PerformLayout();
            this.User.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Setting exit before Close makes FormClosing run the real shutdown instead of hiding the
        /// window.
        /// </summary>
        private void Quit_Click(object sender, EventArgs e)
        {
            this.exit = true;
            this.Close();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.ShowForm(!this.Visible);
        }

        /// <summary>
        /// Turning the display on brings the volume bar back and starts the hold. Turning it off
        /// stops both timers and blanks the bar with the unchecked send, because SendLED would now
        /// return early.
        /// </summary>
        private void LED_EN_CheckedChanged(object sender, EventArgs e)
        {
            this.RegSetValue("LED", this.LED_EN.Checked.ToString());
            if (this.LED_EN.Checked)
            {
                this.timer1.Enabled = false;
                this.timer2.Enabled = true;
                this.Dis_Volume();
            }
            else
            {
                this.Dis_Cls_F();
                this.timer1.Enabled = false;
                this.timer2.Enabled = false;
            }
        }

        /// <summary>
        /// Saved, but Form1_Load does not read this value back.
        /// </summary>
        private void OpacityFallow_CheckedChanged(object sender, EventArgs e)
        {
            this.RegSetValue("OpacityFallow", this.OpacityFallow.Checked.ToString());
        }

        private void OpacityFallow_Click(object sender, EventArgs e)
        {
            this.OpacityFallow.Checked = !this.OpacityFallow.Checked;
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.audio-console.example/");
        }

        /// <summary>
        /// Refreshes the port names each time the list opens, but only while the port is closed.
        /// The old selection is kept if it is still listed; IndexOf returns -1 otherwise, which
        /// clears it.
        /// </summary>
        private void PortList_DropDown(object sender, EventArgs e)
        {
            try
            {
                if (!this.serialPort1.IsOpen)
                {
                    base.Invoke(new EventHandler(
                        delegate
                        {
                            string temp =  this.PortList.Text;
                            this.PortList.Items.Clear();
                            this.PortList.Items.AddRange(
                                System.IO.Ports.SerialPort.GetPortNames());
                            if (this.PortList.Items.Count == 0)
                            {
                                this.PortList.Items.Add("点击刷新");
                                this.CurrentPortName = "NULL";
                            }
                            else
                            {
                                this.CurrentPortName = this.PortList.Items[0].ToString();
                            }
                            this.PortList.SelectedIndex = this.PortList.Items.IndexOf(temp);
                        }));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on a serial-port worker thread. Each byte carries the device address in its high
        /// nibble and button bits in its low nibble. Bytes are read and acted on inside Invoke on
        /// the UI thread, while Listening holds off closing code.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!this.Closing)
            {
                try
                {
                    this.Listening = true;
                    byte data;
                    byte temp_addr;
                    // The byte count is taken before the Invoke, and the delegate reads exactly
                    // that many bytes.
                    int n = this.serialPort1.BytesToRead;
                    base.Invoke(new EventHandler(
                        delegate
                        {
                            try
                            {
                                for (int i = 0; i < n; i++)
                                {
                                    data = (byte)this.serialPort1.ReadByte();
                                    // Example: 0x31 gives address 3 with bit 0 set. If 3 is the
                                    // target, that is a left press and lowers the volume.
                                    temp_addr = (byte)((data & 0xf0) >> 4);
                                    if (temp_addr == this.ZENDATIX115_DevAddr)
                                    {
                                        left = this.getBit(data, 0);
                                        right = this.getBit(data, 1);
                                        up = this.getBit(data, 2);
                                        down = this.getBit(data, 3);
                                    }
                                    {
                                        // Bits for a byte with another address stay 0, because
                                        // they are reset after every byte, so only matching bytes
                                        // trigger any action.
                                        if (this.left != 0)
                                        {
                                            this.VolumeDown();
                                        }
                                        if (this.right != 0)
                                        {
                                            this.VolumeUp();
                                        }
                                        // Bit 3 toggles mute. Muting clears the LEDs with the
                                        // unchecked send; unmuting shows the volume bar and
                                        // restarts the hold.
                                        if (this.down != 0)
                                        {
                                            this.Volum_Mute.Checked = !this.Volum_Mute.Checked;
                                            this.timer1.Enabled = false;
                                            if (this.Volum_Mute.Checked)
                                            {
                                                this.Dis_Cls_F();
                                            }
                                            else
                                            {
                                                this.timer2.Enabled = false;
                                                this.timer2.Enabled = true;
                                                this.Dis_Volume();
                                            }
                                        }
                                        // Clearing after each byte makes each byte one press and
                                        // keeps a press from repeating on the next byte.
                                        this.left = 0;
                                        this.right = 0;
                                        this.up = 0;
                                        this.down = 0;
                                    }
                                }
                            }
                            catch (Exception) { }
                        }));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
                finally
                {
                    this.Listening = false;
                }
            }
        }
        /// <summary>
        /// Toggles the port. Opening uses the listed name at 4800 baud and saves the name before
        /// trying, so a failed name is still stored.
        /// </summary>
        private void PortSW_Click(object sender, EventArgs e)
        {
            if (!this.serialPort1.IsOpen)
            {

                try
                {

                    this.serialPort1.PortName = this.PortList.Text;
                    this.serialPort1.BaudRate = 4800;
                    this.RegSetValue("PortName", this.PortList.Text);
                    this.serialPort1.Open();
                }
                catch (System.IO.IOException)
                {
                    // Each failure branch closes the port if it somehow ended up open, using the
                    // same Closing/Listening wait as the other close paths, then reports the
                    // failure.
                    if (this.serialPort1.IsOpen)
                    {
                        this.Closing = true;
                        while (this.Listening)
                        {
                            Application.DoEvents();
                        }
                        this.serialPort1.Close();
                        this.Closing = false;
                    }
                    System.Windows.Forms.MessageBox.Show(
                        "串口" + this.serialPort1.PortName + "不存在!", "error!");
                }
                catch (UnauthorizedAccessException)
                {
                    if (this.serialPort1.IsOpen)
                    {
                        this.Closing = true;
                        while (this.Listening)
                        {
                            Application.DoEvents();
                        }
                        this.serialPort1.Close();
                        this.Closing = false;
                    }
                    System.Windows.Forms.MessageBox.Show(
                        "串口" + this.serialPort1.PortName + "已经打开!", "error!");
                }
                catch (SystemException)
                {
                    if (this.serialPort1.IsOpen)
                    {
                        this.Closing = true;
                        while (this.Listening)
                        {
                            Application.DoEvents();
                        }
                        this.serialPort1.Close();
                        this.Closing = false;
                    }
                    System.Windows.Forms.MessageBox.Show("SerialPort error!", "error!");
                }
                // After a successful open, the LEDs show either nothing (muted) or the volume bar
                // with the hold timer running.
                if (this.serialPort1.IsOpen)
                {
                    if (this.Volum_Mute.Checked)
                    {
                        this.Dis_Cls();
                        this.timer2.Enabled = false;
                    }
                    else
                    {
                        this.Dis_Volume();
                        this.timer2.Enabled = true;
                    }
                }
            }
            else
            {
                // Blanks the bar while the port is still open, then waits for any receive pass to
                // finish before closing.
                this.Dis_Cls();
                this.Closing = true;
                while (this.Listening)
                {
                    Application.DoEvents();
                }
                this.serialPort1.Close();
                this.Closing = false;
            }
            this.PortSW.Text = this.serialPort1.IsOpen ? "关闭串口" : "打开串口";
            if (!this.serialPort1.IsOpen)
            {
                this.timer2.Enabled = false;
            }
            if(!Volum_Mute.Checked)
            {
                this.timer1.Enabled = false;
            }
            else
            {
                this.timer1.Enabled = true;
            }
            // The port list is locked while a port is open.
            PortList.Enabled = !serialPort1.IsOpen;
        }

        /// <summary>
        /// Opens or creates the settings key and reads a value, falling back to default_value if
        /// the name is absent. Callers get an object and call ToString on it.
        /// </summary>
        public static object RegGetValue(string key, string default_value)
        {
            RegistryKey RK = Registry.LocalMachine;
            RegistryKey MySubKey = RK.CreateSubKey(treePath);
            try
            {
                return MySubKey.GetValue(key, default_value);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return default_value;
            }
        }

        /// <summary>
        /// Writes every value as a string; readers parse it back with bool.Parse, int.Parse or a
        /// base-16 conversion.
        /// </summary>
        private void RegSetValue(string key, string value)
        {
            RegistryKey RK = Registry.LocalMachine;
            RegistryKey MySubKey = RK.CreateSubKey(treePath);
            try
            {
                MySubKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Sends a 5-byte frame: header 0xA3, brightness, two LED bytes and the target address.
        /// Nothing is sent while LED_EN is unchecked or the port is closed.
        /// </summary>
        private void SendLED(byte Luminance, byte LED_DatH, byte LED_DatL)
        {
            if (!this.LED_EN.Checked)
            {
                return;
            }
            byte[] data = new byte[] { 0xa3, Luminance, LED_DatH, LED_DatL, this.ZENDATIX115_DevAddr };
            // Brightness is capped at 0x1F, and LED bytes equal to 0xA3 are replaced by 0. That
            // keeps the header value out of every payload byte, since the address is at most 10.
            if (Luminance > 0x1f)
            {
                Luminance = 0x1f;
            }
            if (LED_DatH == 0xa3)
            {
                LED_DatH = 0;
            }
            if (LED_DatL == 0xa3)
            {
                LED_DatL = 0;
            }
            data[0] = 0xa3;
            data[1] = Luminance;
            data[2] = LED_DatH;
            data[3] = LED_DatL;
            data[4] = this.ZENDATIX115_DevAddr;
            if (this.serialPort1.IsOpen)
            {
                try
                {
                    // Write errors are swallowed, so a lost device does not interrupt volume
                    // handling.
                    this.serialPort1.Write(data, 0, 5);
                }
                catch { }
            }
        }

        /// <summary>
        /// Splits a 16-bit pattern into high and low bytes. Example: 0xFF00 goes out as 0xFF then
        /// 0x00.
        /// </summary>
        private void SendLED(byte Luminance, ushort LED_Data)
        {
            this.SendLED(Luminance, (byte)(LED_Data >> 8), (byte)(LED_Data & 0xff));
        }

        /// <summary>
        /// Adds or removes a value named CaldeRa under the machine-wide Run key, holding the
        /// executable path.
        /// </summary>
        private void SetAutoRun(bool isadd)
        {
            RegistryKey newKey = Registry.LocalMachine;
            RegistryKey MySubKey = newKey.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            try
            {
                if (isadd)
                {
                    MySubKey.SetValue("CaldeRa", Application.ExecutablePath);
                }
                else
                {
                    MySubKey.DeleteValue("CaldeRa");
                }
                newKey.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Shows and brings to the front, or hides, then updates the tray menu caption to offer the
        /// opposite action.
        /// </summary>
        private void ShowForm(bool show)
        {
            this.StartPosition = FormStartPosition.Manual;
            if (show)
            {
                Show();
                Form1.SetForegroundWindow(this.han);
            }
            else
            {
                Hide();
            }
            ShowMain.Text = Visible ? "(&H)隐藏窗口" : "(&S)显示窗口";
        }

        private void ShowMain_Click(object sender, EventArgs e)
        {
            this.ShowForm(!this.Visible);
        }

        /// <summary>
        /// Clamps to 0..MaxVolume before converting to the 0..1 scalar. Example: 1030 becomes 1.0
        /// and 530 becomes 0.53.
        /// </summary>
        private void SetVolume(int iVolume)
        {
            if (iVolume > this.MaxVolume)
            {
                iVolume = this.MaxVolume;
            }
            if (iVolume < 0)
            {
                iVolume = 0;
            }
            this.device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)iVolume / this.MaxVolume;
        }

        /// <summary>
        /// Shared by all three radio buttons. Each one's Tag string becomes the new MuteMOD and is
        /// saved.
        /// </summary>
        private void MuteMOD_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rd = (RadioButton)sender;
            MuteMOD = int.Parse(rd.Tag.ToString());
            this.RegSetValue("MuteMOD", MuteMOD.ToString());
        }

        private void SetMute(bool IsMute)
        {
            this.device.AudioEndpointVolume.Mute = IsMute;
        }

        /// <summary>
        /// Every 50 ms while the level is above 5 of 1000, updates the peak bars and, if
        /// OpacityFallow is on, sets window opacity from the peak.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (CurrentVolumeValue > 5)
            {
                try
                {
                    // Example: a channel peak of 0.5 gives 49. Any value the progress bar rejects
                    // throws, and the catch leaves the bars as they were.
                    this.LeftPeak.Value = (int)((this.device.AudioMeterInformation.PeakValues[0] - 0.01) * 100.0);
                    this.RightPeak.Value = (int)((this.device.AudioMeterInformation.PeakValues[1] - 0.01) * 100.0);
                    if (this.OpacityFallow.Checked)
                    {
                        // Example: peak 0.6 gives 0.4. Anything below 0.3 is raised to 0.3 just
                        // below.
                        base.Opacity = 0.8 * (this.device.AudioMeterInformation.MasterPeakValue - 0.1);
                    }
                    else
                    {
                        base.Opacity = 1.0;
                    }
                    if (base.Opacity < 0.3)
                    {
                        base.Opacity = 0.3;
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // At or below the silence threshold, timer1 stops itself and the LEDs and bars are
                // cleared.
                this.timer1.Enabled = false;
                this.Dis_Cls();
                if (this.OpacityFallow.Checked)
                {
                    base.Opacity = 0.3;
                }
                this.LeftPeak.Value = this.RightPeak.Value = 0;
            }
            // The LEDs show the peak only while timer2 is off. While it runs, the volume bar from
            // Dis_Volume stays on screen.
            if (!this.timer2.Enabled)
            {
                if (!this.Volum_Mute.Checked && (CurrentVolumeValue > 5))
                {
                    this.Dis_Peak();
                }
                else
                {
                    this.Dis_Cls();
                    if (!this.OpacityFallow.Checked)
                    {
                        base.Opacity = 1.0;
                    }
                    else
                    {
                        base.Opacity = 0.3;
                    }
                }
            }
        }

        /// <summary>
        /// At a 10 ms interval, this steps opacity by 0.015 per tick. Otherwise it is the end of
        /// the 3-second hold and hands the LEDs over to timer1.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            if (this.timer2.Interval == 10)
            {
                if (this.exit)
                {
                    // During exit, opacity keeps falling while the window is visible. A hidden
                    // window is set straight to 0 so the wait loop in FormClosing ends.
                    if (this.Visible)
                    {
                        base.Opacity -= 0.015;
                        return;
                    }
                    base.Opacity = 0.0;
                    return;
                }
                base.Opacity += 0.015;
                // Form.Opacity is held within 0..1, so repeated steps stop at exactly 1.0. The
                // interval then returns to 3000 and the next tick runs the hold branch.
                if (base.Opacity == 1.0)
                {
                    this.timer2.Interval = 3000;
                }
            }
            else
            {
                // Stops the hold. If not muted, restarts peak polling; if muted, leaves the LEDs
                // blank.
                this.timer2.Enabled = false;
                this.timer1.Enabled = false;
                if (this.Volum_Mute.Checked)
                {
                    this.Dis_Cls();
                }
                else
                {
                    this.timer1.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The text is read as hexadecimal. Values above 10 or below 0 restore the saved address
        /// and are not stored.
        /// </summary>
        private void TargetDevAddr_SelectedItemChanged(object sender, EventArgs e)
        {
            if (Convert.ToInt16(this.TargetDevAddr.Text, 16) > 10)
            {
                TargetDevAddr.Text = RegGetValue("TargetDevAddr", "0").ToString();
                return;
            }
            else if(Convert.ToInt16(this.TargetDevAddr.Text, 16) < 0)
            {
                TargetDevAddr.Text = RegGetValue("TargetDevAddr", "0").ToString();
                return;
            }
            this.RegSetValue("TargetDevAddr", this.TargetDevAddr.Text);
            this.ZENDATIX115_DevAddr = Convert.ToByte(Convert.ToInt16(this.TargetDevAddr.Text, 16));
        }

        /// <summary>
        /// Saves valid steps. Out-of-range values are replaced by the stored step.
        /// </summary>
        private void Value_Step_ValueChanged(object sender, EventArgs e)
        {
            if ((this.Value_Step.Value > this.Value_Step.Maximum) || (this.Value_Step.Value < this.Value_Step.Minimum))
            {
                this.temp = (RegGetValue("Step", "1")).ToString();
                this.Value_Step.Value = Convert.ToDecimal(this.temp);
            }
            else
            {
                this.RegSetValue("Step", this.Value_Step.Value.ToString());
            }
        }

        /// <summary>
        /// Pushes the checkbox state to the device mute. Muting blanks the LEDs and bars; unmuting
        /// shows the volume bar and starts the hold.
        /// </summary>
        private void Volum_Mute_CheckedChanged(object sender, EventArgs e)
        {
            this.timer1.Enabled = false;
            this.SetMute(this.Volum_Mute.Checked);
            if (this.Volum_Mute.Checked)
            {
                this.Dis_Cls();
                this.LeftPeak.Value = this.RightPeak.Value = 0;
            }
            else
            {
                this.timer2.Enabled = true;
                this.Dis_Volume();
            }
        }

        /// <summary>
        /// Common path for every volume change. It restarts the hold, refreshes volume and mute
        /// from the device, then applies the mute mode.
        /// </summary>
        private void Volume(bool IsUP)
        {
            this.timer2.Enabled = false;
            this.timer2.Enabled = true;
            this.GetVolume();
            this.Volum_Mute.Checked = this.GetMute();
            if (this.Volum_Mute.Checked)
            {
                // Mode 0 ignores volume changes while muted, and mode 1 unmutes first. Mode 2
                // falls through, so the volume changes and mute stays on.
                switch (MuteMOD)
                {
                    case 0:
                        return;

                    case 1:
                        this.SetMute(false);
                        break;
                }
            }
            if (IsUP)
            {
                // Example: step 3 at 500 gives 530, and SetVolume applies 0.53.
                CurrentVolumeValue += 10 * Convert.ToInt16(this.Value_Step.Value);
            }
            else
            {
                CurrentVolumeValue -= 10 * Convert.ToInt16(this.Value_Step.Value);
            }
            this.SetVolume(CurrentVolumeValue);
            this.Dis_Volume();
            this.timer2.Enabled = true;
        }

        private void VolumeDown()
        {
            this.Volume(false);
        }

        private void VolumeUp()
        {
            this.Volume(true);
        }

        private void Volume_Down_Click(object sender, EventArgs e)
        {
            this.VolumeDown();
        }

        private void Volume_Up_Click(object sender, EventArgs e)
        {
            this.VolumeUp();
        }

        /// <summary>
        /// Same as the tray menu quit: sets exit so FormClosing fades out, blanks the LEDs and
        /// closes the port.
        /// </summary>
        private void QuitApp_Click(object sender, EventArgs e)
        {
            this.exit = true;
            this.Close();
        }
    }
}
