/*
 * Feeds Bootloader a four-line firmware file over a fake UART and plays the device's 0x04
 * acknowledgements to it by hand. The test checks the announced block counts, the progress after
 * each acknowledgement, the order in which blocks go out, and that only the MB completion event
 * fires, once.
 */
using System.IO;
using System.Linq;
using ST;
using Xunit;

namespace LaserGasTestApplication.Tests
{
    public class BootloaderTests
    {
        [Fact]
        public void BlocksGoMainThenEThenIWithProgressAndOneCompletion()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "F000 1000", "000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F",
                "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE", "ABABABABABABABABABABABABABABABAB" });
            FakeUart uart = new FakeUart();
            Bootloader bootloader = new Bootloader(new Protocol(uart, 0xC0, 0x00, 0xC0, 0x01, 1000, 260));
            int completions = 0;
            bootloader.MbFlashComplete += (s, e) => completions++;
            bootloader.HhtFlashComplete += (s, e) => completions += 10;
            Assert.True(bootloader.ReadFW(file));
            bootloader.StartLoad(Bootloader.Target.Mb);
            // After the command byte 2 come two little-endian ushorts: 2 blocks from the 32-byte
            // line and 1 block from each of the others.
            Assert.Equal(new byte[] { 2, 2, 0, 1, 0 }, uart.Sent(0xB1).Single());

            // Four blocks in all, so each acknowledgement adds 25 percent.
            foreach (double progress in new[] { 25, 50, 75 })
            {
                bootloader.MessageHandler(new Protocol.Message(0xB1, 4));
                Assert.Equal(progress, bootloader.GetProgress());
                Assert.Equal(0, completions);
            }
            bootloader.MessageHandler(new Protocol.Message(0xB1, 4));
            // A count of 1 rather than 10 shows that the HHT event never fired.
            Assert.Equal(1, completions);
            // These are the first data bytes of the four block frames: 00 and 10 from the 32-byte
            // line, then the AB line ahead of the EE line, though the AB line comes later in the
            // file.
            Assert.Equal(new byte[] { 0x00, 0x10, 0xAB, 0xEE }, uart.Sent(0xB1).Skip(1).Select(d => d[1]));
        }
    }
}
