// Stands in for the serial end of a device: holds the device's port open and serves requests
// on a background thread; the stand-in devices derive from it.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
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
        /// Written bytes by address; missing addresses read as erased (0xFF)
        /// </summary>
        protected Dictionary<uint, byte> m_Memory = new Dictionary<uint, byte>();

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
        /// Reads the memory as the device holds it
        /// </summary>
        /// <param name="address">Start address</param>
        /// <param name="count">Number of bytes</param>
        /// <returns>Bytes at the address, 0xFF where nothing was written</returns>
        public byte[] Read(uint address, int count)
        {
            lock (m_Memory)
            {
                return Enumerable.Range(0, count).Select(i => m_Memory.TryGetValue(address + (uint)i, out byte b) ? b : (byte)0xFF).ToArray();
            }
        }

        /// <summary>
        /// Sets the memory from start up to end (exclusive) to 0xFF
        /// </summary>
        protected void Erase(uint start, uint end)
        {
            lock (m_Memory)
            {
                foreach (uint address in m_Memory.Keys.Where(a => a >= start && a < end).ToList())
                {
                    m_Memory.Remove(address);
                }
            }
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
