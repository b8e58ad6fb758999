// A stand-in for the device that Product drives, not the device itself: it answers each command on
// a serial line and prints what each write asked. Run it on one end of a socat pty pair:
// Device PORT VERSION PRODUCT_ID
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace EVRAFEN
{
    class Device
    {
        /// <summary>
        /// The XOR of the first length bytes of data.
        /// </summary>
        static byte Xor(byte[] data, int length)
        {
            byte sum = 0;
            for (int i = 0; i < length; i++)
                sum ^= data[i];
            return sum;
        }

        static void Main(string[] args)
        {
            SerialPort port = new SerialPort(args[0], 115200);
            port.Open();
            Stream line = port.BaseStream;
            byte[] cmd = new byte[7 + 65535 + 1];
            while (true)
            {
                line.ReadExactly(cmd, 0, 1);
                // What follows the command id before the checksum.
                int length = cmd[0] == 0xf1 ? 6 : cmd[0] == 0xf7 ? 4 : cmd[0] == 0xf2 || cmd[0] == 0xf4 ? 1 : 0;
                line.ReadExactly(cmd, 1, length);
                if (cmd[0] == 0xf1)
                {
                    length += BitConverter.ToUInt16(cmd, 5);
                    line.ReadExactly(cmd, 7, length - 6);
                }
                line.ReadExactly(cmd, 1 + length, 1);
                if (Xor(cmd, length + 2) != 0)
                {
                    Console.WriteLine("Command 0x{0:x2}: wrong checksum, no reply", cmd[0]);
                    continue;
                }

                byte[] payload = new byte[0];
                if (cmd[0] == 0x01)
                    payload = Encoding.ASCII.GetBytes(args[1]);
                else if (cmd[0] == 0x72)
                    payload = BitConverter.GetBytes(ushort.Parse(args[2]));
                else if (cmd[0] == 0xf1)
                    Console.WriteLine("Flash at 0x{0:x8}: {1}", BitConverter.ToUInt32(cmd, 1), BitConverter.ToString(cmd, 7, length - 6));
                else if (cmd[0] == 0xf7)
                    Console.WriteLine("Program start: 0x{0:x8}", BitConverter.ToUInt32(cmd, 1));
                else if (cmd[0] == 0xf2)
                    Console.WriteLine("Audio chip erase: {0}", cmd[1]);
                else if (cmd[0] == 0xf4)
                    Console.WriteLine("Audio download enabled");

                // [command id][payload][status 0][checksum]
                byte[] reply = new byte[payload.Length + 3];
                reply[0] = cmd[0];
                payload.CopyTo(reply, 1);
                reply[reply.Length - 1] = Xor(reply, reply.Length - 1);
                port.Write(reply, 0, reply.Length);
            }
        }
    }
}
