using System;
using System.IO;

namespace EVRAFEN
{
    /// <summary>
    /// Writes a file into a device's flash: Example PORT FILE ADDRESS (ADDRESS in hex).
    /// </summary>
    class Example
    {
        static void Main(string[] args)
        {
            Product product = new Product();
            product.Open(args[0], 115200);
            byte[] code = File.ReadAllBytes(args[1]);
            UInt32 address = Convert.ToUInt32(args[2], 16);

            string version;
            Console.WriteLine("Get_Version: {0} {1}", product.Get_Version(out version), version);
            ushort productId;
            Console.WriteLine("Get_Product_Id: {0} {1}", product.Get_Product_Id(out productId), productId);

            // A packet's length field holds 16 bits, so the file goes in blocks, each at its own address.
            for (int offset = 0; offset < code.Length; offset += 1024)
            {
                byte[] block = new byte[Math.Min(1024, code.Length - offset)];
                Array.Copy(code, offset, block, 0, block.Length);
                Console.WriteLine("Write_Flash_Code: {0}", product.Write_Flash_Code(address + (UInt32)offset, block));
            }
            Console.WriteLine("Set_Program_Start: {0}", product.Set_Program_Start(address));
            Console.WriteLine("Audio_Chip_Erase: {0}", product.Audio_Chip_Erase(1));
            Console.WriteLine("Audio_Download_Enable: {0}", product.Audio_Download_Enable());
            product.Close();
        }
    }
}
