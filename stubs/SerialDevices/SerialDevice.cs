// Stands in for the serial end of a device: holds the device's port open and serves requests
// on a background thread; the stand-in devices derive from it.
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialDevices
{
    /// <summary>
    /// A device on a serial port, serving requests until disposed
    /// </summary>
    /// <remarks>Serving starts in this constructor: derived devices set up their state in field initializers</remarks>
    public abstract class SerialDevice : IDisposable
    {
        /// <summary>
        /// Device's end of the link
        /// </summary>
        protected SerialPort m_Port;

        /// <summary>
        /// Thread serving requests
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// False once disposing
        /// </summary>
        private volatile bool m_Running = true;

        /// <summary>
        /// Opens the port and starts serving
        /// </summary>
        /// <param name="portName">Device's end of the link</param>
        /// <param name="parity">Parity of the device's serial line</param>
        protected SerialDevice(string portName, Parity parity)
        {
            m_Port = new SerialPort(portName, 115200, parity);
            m_Port.ReadTimeout = 200;
            m_Port.Open();

            m_Thread = new Thread(Run) { IsBackground = true, Name = "SerialDevice_" + portName };
            m_Thread.Start();
        }

        /// <summary>
        /// Serves requests until disposed; a read timeout drops the request in progress,
        /// a broken link ends the device
        /// </summary>
        private void Run()
        {
            while (m_Running)
            {
                try
                {
                    Serve();
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads one request from m_Port and answers it
        /// </summary>
        protected abstract void Serve();

        /// <summary>
        /// Reads one byte; throws TimeoutException when none comes
        /// </summary>
        protected byte ReadByte()
        {
            return (byte)m_Port.ReadByte();
        }

        /// <summary>
        /// Stops serving and closes the port
        /// </summary>
        public void Dispose()
        {
            m_Running = false;
            m_Thread.Join();
            m_Port.Close();
        }
    }
}
