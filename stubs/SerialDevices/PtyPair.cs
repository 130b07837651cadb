// Stands in for the serial cable between the program and a device: socat joins two pseudo-terminals,
// one for the program's serial port, one for the stand-in device.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SerialDevices
{
    /// <summary>
    /// Two joined pseudo-terminals (socat); the ports are the paths of their links
    /// </summary>
    public class PtyPair : IDisposable
    {
        /// <summary>
        /// socat process joining the two ptys
        /// </summary>
        private Process m_Socat;

        /// <summary>
        /// Port for the program under test
        /// </summary>
        public string ProgramPort { get; }

        /// <summary>
        /// Port for the stand-in device
        /// </summary>
        public string DevicePort { get; }

        /// <summary>
        /// Starts socat and waits until both ports exist
        /// </summary>
        public PtyPair()
        {
            string name = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            ProgramPort = name + "-a";
            DevicePort = name + "-b";

            m_Socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + ProgramPort + " pty,raw,echo=0,link=" + DevicePort) { UseShellExecute = false });

            for (int i = 0; i < 100 && !(File.Exists(ProgramPort) && File.Exists(DevicePort)); i++)
            {
                Thread.Sleep(50);
            }

            if (!File.Exists(ProgramPort) || !File.Exists(DevicePort))
            {
                Dispose();
                throw new IOException("socat did not create " + ProgramPort + " and " + DevicePort);
            }
        }

        /// <summary>
        /// Ends socat and removes the links
        /// </summary>
        public void Dispose()
        {
            if (!m_Socat.HasExited)
            {
                m_Socat.Kill();
            }
            m_Socat.WaitForExit();
            m_Socat.Dispose();

            File.Delete(ProgramPort);
            File.Delete(DevicePort);
        }
    }
}
