using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace EVRAFEN
{
    /// <summary>
    /// Base of a product on a serial line: sends command packets and hands each reply to the wait
    /// registered for its command id.
    /// </summary>
    class SerialProduct
    {
        /// <summary>
        /// A wait for the reply whose first byte is id; data holds the whole reply once arrived is set.
        /// </summary>
        public class WaitForObject
        {
            public int id;
            public byte[] data;
            public ManualResetEvent arrived = new ManualResetEvent(false);
        }

        private SerialPort port;
        private Thread reader;
        private List<WaitForObject> waits = new List<WaitForObject>();

        public void Open(string portName, int baudRate)
        {
            port = new SerialPort(portName, baudRate);
            // A reply ends when the line has been quiet this long.
            port.ReadTimeout = 50;
            port.Open();
            reader = new Thread(ReadReplies);
            reader.IsBackground = true;
            reader.Start();
        }

        public void Close()
        {
            port.Close();
            reader.Join();
        }

        protected WaitForObject SetWaitForEvent(int id)
        {
            WaitForObject wait = new WaitForObject();
            wait.id = id;
            lock (waits)
            {
                waits.Add(wait);
            }
            return wait;
        }

        protected void Send_Packet(byte[] cmd)
        {
            port.Write(cmd, 0, cmd.Length);
        }

        /// <summary>
        /// True when the reply came within timeout ms; the wait is unregistered either way.
        /// </summary>
        protected bool WaitForResponse(WaitForObject wait, int timeout)
        {
            bool arrived = wait.arrived.WaitOne(timeout);
            lock (waits)
            {
                waits.Remove(wait);
            }
            return arrived;
        }

        /// <summary>
        /// Collects each reply's bytes until the line is quiet, until the port is closed.
        /// </summary>
        private void ReadReplies()
        {
            List<byte> reply = new List<byte>();
            while (port.IsOpen)
            {
                try
                {
                    reply.Add((byte)port.ReadByte());
                }
                catch (TimeoutException)
                {
                    if (reply.Count > 0)
                        Receive(reply.ToArray());
                    reply.Clear();
                }
                catch (Exception)
                {
                    // The port was closed while reading.
                    return;
                }
            }
        }

        /// <summary>
        /// Drops a reply whose bytes do not XOR to zero; otherwise hands it to the wait for its id.
        /// </summary>
        private void Receive(byte[] data)
        {
            if (new Product.CheckSum().Calculate(data, 0, data.Length).A != 0)
                return;
            lock (waits)
            {
                foreach (WaitForObject wait in waits)
                {
                    if (wait.id == data[0])
                    {
                        wait.data = data;
                        wait.arrived.Set();
                        return;
                    }
                }
            }
        }
    }
}
