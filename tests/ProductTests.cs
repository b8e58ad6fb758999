/*
 * Tests Product over a pty pair that socat links under a temporary directory. Each test first
 * starts Answer, which plays the device on end b, and then calls a Product method on end a. It
 * then compares the request bytes the device read with the expected packet, whose last byte is the
 * XOR of the bytes before it. Dispose undoes the constructor's setup in reverse order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EVRAFEN
{
    /// <summary>
    /// Each test opens a Product on one end of a socat pty pair and plays the device on the other.
    /// </summary>
    public class ProductTests : IDisposable
    {
        private string dir = Directory.CreateTempSubdirectory().FullName;
        private Process socat;
        private Product product = new Product();
        private SerialPort device;

        public ProductTests()
        {
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/a pty,raw,echo=0,link=" + dir + "/b");
            // socat makes the links after it starts, so this polls for both for at most 100 × 50
            // ms = 5 s before opening them.
            for (int i = 0; i < 100 && !(File.Exists(dir + "/a") && File.Exists(dir + "/b")); i++)
                Thread.Sleep(50);
            product.Open(dir + "/a", 115200);
            device = new SerialPort(dir + "/b", 115200);
            // Bounds, at 3000 ms, each read the device side makes while waiting for a request.
            device.ReadTimeout = 3000;
            device.Open();
        }

        public void Dispose()
        {
            // The Product closes first, so its reader thread ends while the pty still exists;
            // socat is then killed and awaited before its link directory is deleted.
            product.Close();
            device.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Plays the device: reads the request's length bytes, then writes reply when it is not null.
        /// </summary>
        private Task<byte[]> Answer(int length, byte[] reply)
        {
            return Task.Run(() =>
            {
                byte[] request = new byte[length];
                device.BaseStream.ReadExactly(request, 0, length);
                // A null reply leaves the request unanswered, so the Product's wait for its reply
                // runs out.
                if (reply != null)
                    device.Write(reply, 0, reply.Length);
                return request;
            });
        }

        /// <summary>
        /// A reply as the device sends it: the bytes given, status 0 and the checksum.
        /// </summary>
        private static byte[] Reply(params byte[] data)
        {
            byte[] reply = new byte[data.Length + 1];
            // The extra last byte stays zero as the status, and Product.CheckSum.AddCheckSum then
            // supplies the checksum.
            Array.Copy(data, reply, data.Length);
            return Product.CheckSum.AddCheckSum(reply);
        }

        [Fact]
        public async Task Get_Version_ReturnsTheReplysText()
        {
            Task<byte[]> request = Answer(2, Reply(0x01, (byte)'1', (byte)'.', (byte)'2'));
            string version;
            Assert.True(product.Get_Version(out version));
            Assert.Equal("1.2", version);
            Assert.Equal(new byte[] { 0x01, 0x01 }, await request);
        }

        [Fact]
        public async Task Get_Product_Id_ReturnsReplyBytesOneAndTwo()
        {
            Task<byte[]> request = Answer(2, Reply(0x72, 0x34, 0x12));
            ushort productId;
            Assert.True(product.Get_Product_Id(out productId));
            Assert.Equal(0x1234, productId);
            Assert.Equal(new byte[] { 0x72, 0x72 }, await request);
        }

        [Fact]
        public async Task Write_Flash_Code_SendsAddressLengthAndData()
        {
            Task<byte[]> request = Answer(11, Reply(0xf1));
            Assert.True(product.Write_Flash_Code(0x08001000, new byte[] { 0xaa, 0xbb, 0xcc }));
            // Address 0x08001000 goes little-endian as 00 10 00 08 and length 3 as 03 00, and 0x37
            // is f1^10^08^03^aa^bb^cc.
            Assert.Equal(new byte[] { 0xf1, 0x00, 0x10, 0x00, 0x08, 0x03, 0x00, 0xaa, 0xbb, 0xcc, 0x37 }, await request);
        }

        [Fact]
        public async Task Set_Program_Start_SendsTheAddress()
        {
            Task<byte[]> request = Answer(6, Reply(0xf7));
            Assert.True(product.Set_Program_Start(0x08001000));
            Assert.Equal(new byte[] { 0xf7, 0x00, 0x10, 0x00, 0x08, 0xef }, await request);
        }

        [Fact]
        public async Task Audio_Chip_Erase_SendsTheEraseByte()
        {
            Task<byte[]> request = Answer(3, Reply(0xf2));
            Assert.True(product.Audio_Chip_Erase(1));
            Assert.Equal(new byte[] { 0xf2, 0x01, 0xf3 }, await request);
        }

        [Fact]
        public async Task Audio_Download_Enable_SendsTheCommand()
        {
            Task<byte[]> request = Answer(3, Reply(0xf4));
            Assert.True(product.Audio_Download_Enable());
            Assert.Equal(new byte[] { 0xf4, 0x00, 0xf4 }, await request);
        }

        [Fact]
        public void Get_Version_BareReplyGivesNoVersion()
        {
            // The reply holds only the command id and status, so no text comes back: version is
            // null while the call still reports success.
            Answer(2, Reply(0x01));
            string version;
            Assert.True(product.Get_Version(out version));
            Assert.Null(version);
        }

        [Fact]
        public async Task Get_Version_FailsWithoutAMatchingValidReply()
        {
            byte[] badCheckSum = Reply(0x01, (byte)'1');
            badCheckSum[badCheckSum.Length - 1] ^= 0xff;
            string version;
            // Three ways to fail: no reply at all, a reply whose checksum no longer XORs to zero,
            // and a valid reply for 0x72 that no wait for 0x01 matches.
            foreach (byte[] reply in new byte[][] { null, badCheckSum, Reply(0x72, 0x34, 0x12) })
            {
                Task<byte[]> request = Answer(2, reply);
                Assert.False(product.Get_Version(out version));
                // Awaiting lets the device finish reading each request before the next round
                // starts, so requests from different rounds don't mix on the line.
                await request;
            }
        }
    }
}
