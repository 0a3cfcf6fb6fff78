/*
 * Drives the real main window on the shared window thread against a FakeUart that plays the
 * device, then checks table cells, written files and the frames sent. Most tests start from
 * ReadRecords, which answers preview and fragment requests from the three records of Records and
 * waits until the table is filled; erase and export then act on its cells. Cells are clicked
 * through DataGridView's non-public OnCellClick, and each modal dialog is answered by a
 * Ui.WhenDialog set up before the step that opens it. Static state such as RecordManager's preview
 * outlives a test, which is why one test resets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LaserGasTestApplication.Tests
{
    /// <summary>
    /// Each job of the main window, through its own joins of Protocol, RecordManager and
    /// Bootloader, with the cable doubled.
    /// </summary>
    public class MainWindowTests
    {
        // Record 1: COMPENSATED in g/year, 2 values; record 4: MONITOR in ppb, 70 values 0.5 apart
        // (two fragments); record 10: ABSOLUTE in ppm.
        static Dictionary<int, byte[]> Records()
        {
            // Keys are the device's 0-based record indexes, shown one higher in the table; Record
            // pads each image to whole 256-byte fragments, so record 4, with 12 header bytes plus
            // 280 value bytes, takes 512.
            return new Dictionary<int, byte[]>
            {
                { 0, FakeUart.Record(1, 2, 100, 150, 200) },
                { 3, FakeUart.Record(2, 0, 0, Enumerable.Range(1, 70).Select(v => v / 2f).ToArray()) },
                { 9, FakeUart.Record(0, 1, 0, 2500) },
            };
        }

        static frmMain ReadRecords(FakeUart uart, decimal leakageCoeff = 1)
        {
            uart.Answer = FakeUart.Device(Records());
            frmMain form = Ui.Open(uart);
            Ui.Find<NumericUpDown>(form, "nudLeakageCoeff").Value = leakageCoeff;
            Ui.Find<Button>(form, "btnReadRecords").PerformClick();
            DataGridView grid = Ui.Find<DataGridView>(form, "tblRecords");
            // The table holds sixteen records in eight columns and two bands, records 1 to 8 from
            // row 1 and 9 to 16 from row 17, so this waits until every record's header cell is
            // filled.
            Ui.WaitFor(() => Enumerable.Range(0, 8).All(c => grid[c, 17].Value != null && grid[c, 1].Value != null));
            return form;
        }

        /// <summary>
        /// Calls the protected OnCellClick by reflection, so the grid reacts as to a click on that
        /// cell; a dialog it opens blocks until a WhenDialog set up beforehand answers it.
        /// </summary>
        static void ClickCell(frmMain form, int column, int row)
        {
            DataGridView grid = Ui.Find<DataGridView>(form, "tblRecords");
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
        }

        /// <summary>
        /// A fresh empty folder under the temp path on each call, so one test's files never meet
        /// another's.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ReadRecordsShowsFullAndEmptyPreviews()
        {
            Ui.Run(() =>
            {
                FakeUart uart = new FakeUart();
                DataGridView grid = Ui.Find<DataGridView>(ReadRecords(uart, 2), "tblRecords");

                // Exactly sixteen preview requests went out, for record indexes 0 to 15 in order,
                // each with data starting 0, 0.
                Assert.Equal(Enumerable.Range(0, 16), uart.Sent(0xC4).Select(d => { Assert.Equal(new byte[] { 0, 0 }, d.Take(2)); return (int)d[2]; }));
                // Within a band a record's rows are: name at the first row, count at +2, mode at
                // +3, reference at +5, values from +6, erase at +13 and export at +14.
                Assert.Equal("Record #1", grid[0, 1].Value);
                Assert.Equal("Count: 2", grid[0, 3].Value);
                Assert.Equal("Mode COMPENSATED", grid[0, 4].Value);
                Assert.Equal("Ref[ppb]: 100", grid[0, 6].Value);
                // Shown above the reference, in g/year with 2 g/year per ppb.
                Assert.Equal(100f, grid[0, 7].Value);
                // (200 − 100) × 2 = 200.
                Assert.Equal(200f, grid[0, 8].Value);
                // After its two values the rest of record 1's preview rows are blank.
                Assert.Equal("", grid[0, 9].Value);
                Assert.Equal("", grid[0, 12].Value);
                Assert.Equal("Erase", grid[0, 14].Value);
                Assert.IsType<DataGridViewButtonCell>(grid[0, 15]);
                // Record 4 has more values than the preview rows hold, so its last preview row
                // reads "..."; in MONITOR mode it shows no reference.
                Assert.Equal("...", grid[3, 12].Value);
                Assert.Equal("", grid[3, 6].Value);
                Assert.Equal("Record #10", grid[1, 17].Value);
                // Record 10's 2500 ppb appears in its unit, ppm, as 2.5 at row 17 + 6.
                Assert.Equal(2.5f, grid[1, 23].Value);
                // Index 10 is not in Records, so the fake device previews 32 zero bytes and the
                // column reads empty.
                Assert.Equal("Record #11", grid[2, 17].Value);
                Assert.Equal("empty", grid[2, 18].Value);
                Assert.Equal("", grid[2, 19].Value);
            });
        }

        [Fact]
        public void ExportWritesEveryFragmentToTheCsv()
        {
            Ui.Run(() =>
            {
                // The link's threads start with a decimal comma; the file keeps the point.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                FakeUart uart = new FakeUart();
                frmMain form = ReadRecords(uart);
                string file = Path.Combine(TempDir(), "rec4.csv");
                // Fills the Save dialog's file name box, picked as the plain ComboBox with empty
                // text, before Save is pressed.
                Ui.WhenDialog("Save", d => Ui.Find<ComboBox>(d, c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = file);
                // Export cell of record 4: column 3, first band, row 1 + 14. The file is read as
                // soon as the click returns, with no wait.
                ClickCell(form, 3, 15);
                // Reset so later tests get the default culture again.
                CultureInfo.DefaultThreadCurrentCulture = null;

                string[] lines = File.ReadAllLines(file);
                // Header lines: the shown record number, count 70, mode and reference.
                Assert.Equal(new[] { "RecordCell:; 4", "Data volume:; 70", "Mode:; MONITOR", "Ref level:; 0" }, lines.Take(4));
                // 61 values in the first fragment, then 9 in the last, numbered on.
                Assert.Equal(Enumerable.Range(0, 70).Select(i => i + "; " + ((i + 1) / 2f).ToString(CultureInfo.InvariantCulture)), lines.Skip(4));
                // The export asked for fragment 0 and then fragment 1, the two fragments of record
                // 4's 512-byte image.
                Assert.Equal(new[] { 0, 1 }, uart.Sent(0xC4).Where(d => d[0] == 1).Select(d => (int)d[3]).Take(2));
            });
        }

        [Fact]
        public void ExportAllWritesAFileForEachRecordWithData()
        {
            Ui.Run(() =>
            {
                string dir = TempDir();
                // Presses Export all with a WhenDialog ready to point the folder dialog at dir:
                // the dialog's tree view holds the FolderBrowserDialog in a non-public
                // parentDialog field, whose SelectedPath is set before OK.
                Action<frmMain> exportAll = form =>
                {
                    Ui.WhenDialog("OK", d =>
                    {
                        TreeView tree = Ui.Find<TreeView>(d, c => true);
                        FolderBrowserDialog fbd = (FolderBrowserDialog)tree.GetType()
                            .GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree);
                        fbd.SelectedPath = dir;
                    });
                    Ui.Find<Button>(form, "btnExportAll").PerformClick();
                };
                // As at the program's start, before Read records: no preview, so no file.
                typeof(RecordManager).GetField("_preview", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new byte[16][]);
                exportAll(Ui.Open(new FakeUart()));
                Assert.Empty(Directory.GetFiles(dir));

                exportAll(ReadRecords(new FakeUart()));

                // Only records with data get a file, named by the shown number; ordinal order puts
                // rec10 before rec4.
                Assert.Equal(new[] { "rec1.csv", "rec10.csv", "rec4.csv" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                // Four header lines plus 70 values taken from both fragments.
                Assert.Equal(74, File.ReadAllLines(Path.Combine(dir, "rec4.csv")).Length);
                // The file keeps 2500 ppb where the table showed 2.5 ppm.
                Assert.Equal(new[] { "RecordCell:; 10", "Data volume:; 1", "Mode:; ABSOLUTE", "Ref level:; 0", "0; 2500" }, File.ReadAllLines(Path.Combine(dir, "rec10.csv")));
            });
        }

        [Fact]
        public void EraseEmptiesTheRecordOnDeviceAndTable()
        {
            Ui.Run(() =>
            {
                FakeUart uart = new FakeUart();
                frmMain form = ReadRecords(uart);
                DataGridView grid = Ui.Find<DataGridView>(form, "tblRecords");
                // Confirms the erase question.
                Ui.WhenDialog("OK");
                // Erase cell of record 10: column 1, band two, row 17 + 13.
                ClickCell(form, 1, 30);

                // Erase went out as 0xC4 with data 0x07 and the shown number 10; the fake device
                // gives no reply to it, so the table changes below come without one.
                Assert.Equal(new byte[] { 0x07, 10 }, uart.Sent(0xC4).Last());
                Assert.Equal("empty", grid[1, 18].Value);
                Assert.Equal("", grid[1, 23].Value);
                // The erase button cell becomes a text cell, while record 1 in the other band
                // keeps its preview.
                Assert.IsType<DataGridViewTextBoxCell>(grid[1, 30]);
                Assert.Equal("Record #1", grid[0, 1].Value);
                Assert.Equal("Erase", grid[0, 14].Value);
            });
        }

        [Fact]
        public void EraseAllEmptiesEveryRecord()
        {
            Ui.Run(() =>
            {
                FakeUart uart = new FakeUart();
                frmMain form = ReadRecords(uart);
                DataGridView grid = Ui.Find<DataGridView>(form, "tblRecords");
                Ui.WhenDialog("OK");
                Ui.Find<Button>(form, "btnEraseAll").PerformClick();

                // A single 0x08 request erases all records.
                Assert.Equal(new byte[] { 0x08 }, uart.Sent(0xC4).Last());
                // Header rows 1 and 17 of every column: each record reads empty, its count row is
                // blank and its erase cell is back to text.
                foreach (int row in new[] { 1, 17 })
                    for (int c = 0; c < 8; c++)
                    {
                        Assert.Equal("empty", grid[c, row + 1].Value);
                        Assert.Equal("", grid[c, row + 2].Value);
                        Assert.IsType<DataGridViewTextBoxCell>(grid[c, row + 13]);
                    }
            });
        }

        [Theory]
        [InlineData(0xB1)]
        [InlineData(0xB2)]
        public void FlashLoadsMainThenEThenInformationBlocks(byte code)
        {
            Ui.Run(() =>
            {
                byte[] main = Enumerable.Range(0, 32).Select(b => (byte)b).ToArray();
                byte[] info = Enumerable.Repeat((byte)0xEE, 128).ToArray();
                byte[] e = Enumerable.Repeat((byte)0xAB, 16).ToArray();
                string file = Path.Combine(TempDir(), "fw.txt");
                // A header line, then the main, information and E blocks as hex without
                // separators.
                File.WriteAllLines(file, new[] { "F000 1000", BitConverter.ToString(main).Replace("-", ""),
                    BitConverter.ToString(info).Replace("-", ""), BitConverter.ToString(e).Replace("-", "") });
                FakeUart uart = new FakeUart();
                int blocks = 0;
                // && binds tighter than ||, so the fake replies to the start request (first byte
                // 2) and to block writes (first byte 3) while the running count stays under 11,
                // that is the first ten; the opening request, first byte 0, gets none.
                uart.Answer = (c, d) => c == code && (d[0] == 2 || d[0] == 3 && ++blocks < 2 + 1 + 8) ? FakeUart.Frame(c, 4) : null;
                frmMain form = Ui.Open(uart);
                ProgressBar progress = Ui.Find<ProgressBar>(form, "pbFlash");
                bool messageShown = false;
                Ui.WhenDialog("OK", d => messageShown = true);
                // Mb uses code 0xB1, Hht uses 0xB2.
                form.LoadFirmware(code == 0xB1 ? Bootloader.Target.Mb : Bootloader.Target.Hht, file);
                // Loading ends in a message box, answered by the WhenDialog above.
                Ui.WaitFor(() => messageShown);

                List<byte[]> sent = uart.Sent(code);
                Assert.Equal(new byte[] { 0 }, sent[0]);
                Assert.Equal(new byte[] { 2, 2, 0, 1, 0 }, sent[1]);
                // Every later write is a block with first byte 3, and their payloads in order give
                // main, then E, then information, though the file lists information before E.
                Assert.Equal(main.Concat(e).Concat(info), sent.Skip(2).SelectMany(d => { Assert.Equal(3, d[0]); return d.Skip(1); }));
                Assert.Equal(100, progress.Value);
            });
        }

        [Fact]
        public void FlashSendsNothingWhenTheFileCannotBeRead()
        {
            Ui.Run(() =>
            {
                string file = Path.Combine(TempDir(), "fw.txt");
                File.WriteAllText(file, "F000 1000\nnot hex\n");
                FakeUart uart = new FakeUart();
                frmMain form = Ui.Open(uart);
                // A file with a line that is not hex, and a file that does not exist, each end in
                // a message before LoadFirmware returns, so no wait is needed and nothing is sent.
                foreach (string path in new[] { file, file + ".missing" })
                {
                    bool messageShown = false;
                    Ui.WhenDialog("OK", d => messageShown = true);
                    form.LoadFirmware(Bootloader.Target.Mb, path);
                    Assert.True(messageShown);
                }
                Assert.Empty(uart.Sent(0xB1));
            });
        }

        [Fact]
        public void StatusShowsTheLink()
        {
            Ui.Run(() =>
            {
                FakeUart uart = new FakeUart();
                // With no records the fake device still echoes each 0xC0 check, and that alone
                // makes the status Connected.
                uart.Answer = FakeUart.Device(new Dictionary<int, byte[]>());
                Label status = Ui.Find<Label>(Ui.Open(uart), "lblStatus");
                Ui.WaitFor(() => status.Text == "Connected");
                // With no answers the checks go unechoed and the label turns to Not connected.
                uart.Answer = null;
                Ui.WaitFor(() => status.Text == "Not connected");
            });
        }
    }
}
