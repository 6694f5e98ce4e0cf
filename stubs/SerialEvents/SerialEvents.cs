// Stand-in for the part of Windows' .NET Framework that Mono 6.8 lacks: Mono never
// raises SerialPort.DataReceived. This runs CaldeRa.exe's own Program from the folder
// it stands in and, on a thread of its own as Windows does, raises DataReceived about
// every 20 ms on each open SerialPort of the open forms that has bytes waiting.
namespace SerialEvents
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        private static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod(
            "OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);

        [STAThread]
        private static void Main(string[] args)
        {
            Thread raiser = new Thread(Program.Raise);
            raiser.IsBackground = true;
            raiser.Start();
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaldeRa.exe"), args);
        }

        private static void Raise()
        {
            object chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            while (true)
            {
                Thread.Sleep(20);
                try
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            SerialPort port = field.GetValue(form) as SerialPort;
                            if (port != null && port.IsOpen && port.BytesToRead > 0)
                            {
                                Program.OnDataReceived.Invoke(port, new object[] { chars });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
