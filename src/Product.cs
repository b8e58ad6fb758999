/*
 * Builds command packets for a device reached through the serial base class, sends them, and waits
 * for the reply that matches each command. Each command method puts a CommandIDs byte first, adds
 * any arguments, and passes the bytes to CheckSum.AddCheckSum, which appends an XOR checksum. It
 * then registers a wait for that command ID with SetWaitForEvent, calls Send_Packet, and blocks in
 * WaitForResponse until a reply arrives or the timeout ends. A method returns true when a reply
 * arrives in time and false otherwise. Only the version and product ID queries read the reply's
 * contents.
 */
using System;
using System.Text;

namespace EVRAFEN
{
    class Product : SerialProduct
    {

        #region Enums

        public enum Modes
        {
            IDLE = 0x00,
            NORMAL = 0x01,
            TEST = 0x80

        }

        /// <summary>
        /// Each value is sent as the first byte of its packet and is also the key passed to
        /// SetWaitForEvent, so the reply is matched to the command that was sent.
        /// </summary>
        public enum CommandIDs
        {

            GET_VERSION = 0x01,
            GET_PRODUCT_ID = 0x72,
            WRITE_FLASH_CODE = 0xf1,
            SET_PROGRAM_START = 0xf7,
            AUDIO_DOWNLOAD_ENABLE = 0xf4,
            AUDIO_CHIP_ERASE = 0xf2
        }

        #endregion
        #region Classes

        /// <summary>
        /// Holds a one-byte XOR checksum. It is the only integrity check on outgoing packets.
        /// </summary>
        public class CheckSum
        {
            public byte A;


            public CheckSum()
            {
                A = 0;
            }

            /// <summary>
            /// A is reset first, so reusing an instance does not mix in earlier data. A length of
            /// zero leaves A at 0. Returns this so calls can be chained.
            /// </summary>
            public CheckSum Calculate(byte[] data, int startIndex, int length)
            {
                A = 0;


                for (int i = 0; i < length; i++)
                {
                    A ^= data[startIndex + i];
                }
                return this;
            }

            /// <summary>
            /// Returns a new array one byte longer than the input, which is left unchanged. For
            /// example, {0x72} gives a checksum of 0x72, so the packet becomes {0x72, 0x72}.
            /// </summary>
            public static byte[] AddCheckSum(byte[] data)
            {
                // Calculate the checksum
                CheckSum ch = new CheckSum();
                ch.Calculate( data, 0, data.Length);

                // Add it to the packet
                byte[] cmd = new byte[data.Length + 1];
                Array.Copy(data, cmd, data.Length);
                cmd[data.Length] = ch.A;

                return cmd;
            }
        }

        #endregion

        public Product()
        {
        }


        /// <summary>
        /// get version
        /// </summary>
        public bool Get_Version(out string version)
        {
            byte[] data = new byte[] { (byte)CommandIDs.GET_VERSION };

            byte[] cmd;

            // Calculate the checksum
            cmd = CheckSum.AddCheckSum(data);

            // Wait for version response
            version = null;
            // The wait is created before Send_Packet, so it exists by the time the packet goes
            // out.
            WaitForObject wait = SetWaitForEvent( (int)CommandIDs.GET_VERSION );

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 1000))
            {
                ASCIIEncoding enc = new ASCIIEncoding();

                // The text is taken from index 1 and drops the last two bytes. For a 6-byte reply,
                // bytes 1 to 3 are decoded. A reply of three bytes or fewer still returns true,
                // but version stays null.
                if( wait.data.Length > 3 )
                   version = enc.GetString(wait.data, 1, wait.data.Length - 3);
                return true;
            }
            return false;
        }



        /// <summary>
        /// get product id
        /// </summary>
        public bool Get_Product_Id(out ushort productId)
        {
            byte[] data = new byte[] { (byte)CommandIDs.GET_PRODUCT_ID };

            byte[] cmd;

            // Calculate the checksum
            cmd = CheckSum.AddCheckSum(data);

            // Wait for product id response
            productId = 0;
            WaitForObject wait = SetWaitForEvent((int)CommandIDs.GET_PRODUCT_ID);

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 1000))
            {
                // Reads bytes 1 and 2 in BitConverter's platform byte order. A reply of four bytes
                // or fewer returns true with productId still 0.
                if (wait.data.Length > 4)
                    productId = BitConverter.ToUInt16(wait.data, 1);
                return true;
            }
            return false;
        }



        /// <summary>
        /// write flash code
        /// </summary>
        public bool Write_Flash_Code(UInt32 address, byte[] data)
        {
            // The seven extra bytes are the layout: 1 command byte, a 4-byte address, then a
            // 2-byte length, followed by the data. The checksum is added afterwards.
            byte[] pkt = new byte[data.Length + 7];
            int i = 0;

            // Command
            pkt[i++] = (byte)CommandIDs.WRITE_FLASH_CODE;

            // Address
            Array.Copy(BitConverter.GetBytes(address), 0, pkt, i, 4);
            i += 4;

            // Length
            ushort length = (ushort)data.Length;
            Array.Copy(BitConverter.GetBytes(length), 0, pkt, i, 2);
            i += 2;

            // data
            for (int x = 0; x < data.Length; x++)
            {
                // Copies only the first of the two bytes that BitConverter produces for the
                // widened value.
                Array.Copy(BitConverter.GetBytes((Int16)data[x]), 0, pkt, i, 1);
                i++;
            }

            // Checksum
            byte[] cmd = CheckSum.AddCheckSum(pkt);

            // Wait for response
            WaitForObject wait = SetWaitForEvent((int)CommandIDs.WRITE_FLASH_CODE);

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 10000))
            {
                // Reached when a reply arrives within 10000 ms, ten times the timeout the other
                // commands use.
                return true;
            }
            return false;
        }




        public bool Set_Program_Start(UInt32 program_start)
        {
            // The command byte plus a 4-byte start address in platform byte order. The checksum
            // makes six bytes.
            byte[] pkt = new byte[5];
            pkt[0] = (byte)CommandIDs.SET_PROGRAM_START;

            // Address
            Array.Copy(BitConverter.GetBytes(program_start), 0, pkt, 1, 4);

            // Checksum
            byte[] cmd = CheckSum.AddCheckSum(pkt);

            // Wait for response
            WaitForObject wait = SetWaitForEvent((int)CommandIDs.SET_PROGRAM_START);

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 1000))
            {
                return true;
            }
            return false;
        }




        public bool Audio_Chip_Erase( byte enabled )
        {
            byte[] pkt = new byte[2];
            pkt[0] = (byte)CommandIDs.AUDIO_CHIP_ERASE;

            // Erase
            Array.Copy(BitConverter.GetBytes((Int16)enabled), 0, pkt, 1, 1);

            // Checksum
            byte[] cmd = CheckSum.AddCheckSum(pkt);

            // Wait for response
            WaitForObject wait = SetWaitForEvent((int)CommandIDs.AUDIO_CHIP_ERASE);

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 1000))
            {
                return true;
            }
            return false;
        }



        public bool Audio_Download_Enable()
        {
            // The second byte stays zero. The packet sent is {0xf4, 0x00, 0xf4}, because 0xf4 XOR
            // 0x00 is 0xf4.
            byte[] pkt = new byte[2];
            pkt[0] = (byte)CommandIDs.AUDIO_DOWNLOAD_ENABLE;

            // Checksum
            byte[] cmd = CheckSum.AddCheckSum(pkt);

            // Wait for response
            WaitForObject wait = SetWaitForEvent((int)CommandIDs.AUDIO_DOWNLOAD_ENABLE);

            // Send the request
            Send_Packet(cmd);

            // Wait for the response
            if (WaitForResponse(wait, 1000))
            {
                return true;
            }
            return false;
        }


    }
}
