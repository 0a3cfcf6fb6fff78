/*
 * Checks Protocol against FakeUart alone: how a command is framed, which incoming frames are
 * raised as messages, and how the 0xC0 device check drives Status and port restarts.
 */
using System.Collections.Generic;
using System.Linq;
using ST;
using Xunit;

namespace LaserGasTestApplication.Tests
{
    public class ProtocolTests
    {
        static Protocol Started(FakeUart uart)
        {
            Protocol protocol = new Protocol(uart, 0xC0, 0x00, 0xC0, 0x01, 1000, 260);
            protocol.Start();
            return protocol;
        }

        [Fact]
        public void SendCommandFramesTheData()
        {
            FakeUart uart = new FakeUart();
            new Protocol(uart, 0xC0, 0x00, 0xC0, 0x01, 1000, 260).SendCommand(0x10, 0x05);
            // The two leading 0xFF bytes are left out of the checksum: 0xCD + 0x10 + 0x01 + 0x00 +
            // 0x05 = 0xE3.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xCD, 0x10, 0x01, 0x00, 0x05, 0xE3 }, uart.Written.Single());
        }

        [Fact]
        public void GoodFramesAreRaisedBadOnesDroppedAndTheDeviceCheckEchoed()
        {
            FakeUart uart = new FakeUart();
            Protocol protocol = Started(uart);
            List<Protocol.Message> recieved = new List<Protocol.Message>();
            protocol.MessageRecieved += (s, e) => { lock (recieved) recieved.Add(e.RecievedMessage); };
            byte[] bad = FakeUart.Frame(0xC4, 7, 7);
            bad[bad.Length - 1]++;
            // One read brings a stray 0xDA, a frame whose checksum is off by one, a device check
            // and a good frame; the 0xB1 frame comes in a later read.
            uart.Feed(new byte[] { 0xDA }.Concat(bad).Concat(FakeUart.Frame(0xC0, 0x01)).Concat(FakeUart.Frame(0xC4, 1, 2, 3)).ToArray());
            uart.Feed(FakeUart.Frame(0xB1, 4));
            Ui.WaitFor(() => { lock (recieved) return recieved.Count == 2; });

            // The device check is not raised; it is echoed back with the same data.
            Assert.Equal(new byte[] { 0xC4, 0xB1 }, recieved.Select(m => m.Code));
            Assert.Equal(new byte[] { 1, 2, 3 }, recieved[0].Params);
            Assert.Contains(uart.Sent(0xC0), d => d.SequenceEqual(new byte[] { 0x01 }));
        }

        [Fact]
        public void StatusFollowsTheCheckAndAnUnansweredCheckRestartsThePort()
        {
            FakeUart uart = new FakeUart();
            uart.Answer = (code, data) => code == 0xC0 ? FakeUart.Frame(code, data) : null;
            Protocol protocol = Started(uart);
            List<bool> changes = new List<bool>();
            protocol.StatusChanged += (s, e) => { lock (changes) changes.Add(e.Status); };
            Ui.WaitFor(() => protocol.Status);
            // While checks are echoed the port is not restarted.
            Assert.Equal(0, uart.Starts);

            uart.Answer = null;
            // Unanswered checks turn Status false and call Start again.
            Ui.WaitFor(() => !protocol.Status && uart.Starts > 0);
            Assert.Equal(new[] { true, false }, changes.Take(2));
        }
    }
}
