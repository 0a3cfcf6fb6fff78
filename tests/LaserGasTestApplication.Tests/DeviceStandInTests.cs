using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ST;
using Xunit;

namespace LaserGasTestApplication.Tests
{
    /// <summary>
    /// The program's link and ST.UARTManager against the device stand-in on a pseudo-terminal.
    /// </summary>
    public class DeviceStandInTests
    {
        /// <summary>
        /// Runs the stand-in with the repository's records file, linked at the given path.
        /// </summary>
        class StandIn : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _log = new List<string>();
            public readonly string Link;

            public StandIn(string link)
            {
                Link = link;
                string dir = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
                // Five levels up from the test assembly; this depends on the build output layout.
                string records = Path.GetFullPath(Path.Combine(dir, "../../../../../stubs/records.txt"));
                _process = new Process { StartInfo = new ProcessStartInfo("mono",
                    "\"" + Path.Combine(dir, "DeviceStandIn.exe") + "\" " + link + " \"" + records + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() } };
                _process.OutputDataReceived += (s, e) => { lock (_log) _log.Add(e.Data); };
                _process.Start();
                _process.BeginOutputReadLine();
                // Blocks until the link exists, so that opening it afterwards cannot race its
                // creation.
                Ui.WaitFor(() => Logged("linked "));
            }

            public bool Logged(string line)
            {
                lock (_log)
                    return _log.Any(l => l != null && l.StartsWith(line));
            }

            public void Dispose()
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                _process.WaitForExit(10000);
                Assert.False(File.Exists(Link));
            }
        }

        [Fact]
        public void TheProgramsLinkComesUpAndFillsTheTable()
        {
            // The process id in the name keeps concurrent test runs from sharing one link.
            using (StandIn device = new StandIn(Path.Combine(Path.GetTempPath(), "lgt-" + Process.GetCurrentProcess().Id)))
                Ui.Run(() =>
                {
                    UartFTDI uart = new UartFTDI();
                    uart.Init(device.Link);
                    frmMain form = new frmMain(uart);
                    form.Show();
                    Label status = Ui.Find<Label>(form, "lblStatus");
                    Ui.WaitFor(() => status.Text == "Connected");
                    Ui.Find<Button>(form, "btnReadRecords").PerformClick();
                    DataGridView grid = Ui.Find<DataGridView>(form, "tblRecords");
                    // Both cells must be filled before asserting; they come from preview replies,
                    // and grid indexing is [column, row].
                    Ui.WaitFor(() => grid[3, 3].Value != null && grid[7, 18].Value != null);

                    Assert.Equal("Count: 70", grid[3, 3].Value);
                    Assert.Equal("Mode MONITOR", grid[3, 4].Value);
                    Assert.Equal("empty", grid[7, 18].Value);
                    // Record 15 is the last of the sixteen preview requests, so this shows that
                    // all of them reached the device.
                    Assert.True(device.Logged("preview of record 15"));
                });
        }

        [Fact]
        public void UARTManagerFindsTheDeviceAndExchangesFrames()
        {
            // The name is in the USB serial form with a number from 100 to 199 taken from the
            // process id; the PortName assert below expects the manager to find it there.
            using (StandIn device = new StandIn("/dev/ttyUSB" + (100 + Process.GetCurrentProcess().Id % 100)))
            {
                ST.UARTManager.UARTManager manager = new ST.UARTManager.UARTManager();
                List<byte[]> frames = new List<byte[]>();
                int statusChanges = 0;
                manager.StatusChanged += (s, e) => statusChanges++;
                // The frame length is 4 header bytes, plus the data length from the low length
                // byte Command[2], plus 1 checksum byte; the frame is copied out at once.
                manager.CommandRecieved += (s, e) => { lock (frames) frames.Add(manager.Command.Take(4 + manager.Command[2] + 1).ToArray()); };
                manager.Start();
                // Status reads true for a moment while each port is tried; StatusChanged is raised
                // only once one answers.
                Ui.WaitFor(() => statusChanges == 1);
                Assert.True(manager.Status);
                Assert.Equal(device.Link, manager.PortName);
                Ui.WaitFor(() => { lock (frames) return frames.Any(f => f.SequenceEqual(FakeUart.Frame(0xC0))); });

                // A preview request for record 3, in the same form that btnReadRecords sends.
                manager.SendCommand(0xC4, 3, new byte[] { 0x00, 0x00, 0x03 });
                Ui.WaitFor(() => { lock (frames) return frames.Any(f => f[1] == 0xC4); });
                byte[] reply = frames.First(f => f[1] == 0xC4);
                // Reading the data: 00 01 03 echoes the request with a success byte, then come the
                // record image's 0xDA byte, the count 70 as a little-endian ushort, then mode 2
                // and units 2.
                Assert.Equal(new byte[] { 0x00, 0x01, 0x03, 0xDA, 70, 0, 2, 2 }, reply.Skip(4).Take(8));
                Assert.True(device.Logged("preview of record 3"));
                // Status is still true after a full exchange.
                Assert.True(manager.Status);
            }
        }
    }
}
