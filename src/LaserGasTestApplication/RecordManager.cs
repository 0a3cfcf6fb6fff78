/*
 * Keeps a 32-row by 8-column grid of previews for 16 device records and exports a record's samples
 * to a semicolon-separated file. A RecordManager instance must be built first, because its
 * constructor lays out the grid and stores the table and protocol in static fields that every
 * other method uses. Incoming frames go through CommandHandler. Preview frames are cached per
 * record and drawn. Fragment frames are written to the open file only while an export is running.
 * An export requests fragment 0, each handled fragment then requests the next, and the shared
 * progress dialog keeps the caller waiting until the last fragment arrives or Cancel is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using ST;

namespace LaserGasTestApplication
{
	class RecordManager
	{
		public delegate void FragmentRecievedEventHandler(object sender, FragmentRecievedEventArgs e);
		/// <summary>
		/// Raised after each exported fragment is written, with the total fragment count and the
		/// one-based number of the fragment just handled.
		/// </summary>
		public static event FragmentRecievedEventHandler FragmentRecieved;

		public static CultureInfo defaultCI = CultureInfo.InvariantCulture;
		private static string[] ModeString = new string[] { "ABSOLUTE", "COMPENSATED", "MONITOR" };
		private static string[] UnitsString = new string[] { "ppb", "ppm", "g/year", "g/mon", "g/week", "g/day" };
		private static DataGridView _tbl;
		private static Protocol _protocol;
		/// <summary>
		/// Holds the latest preview payload for each record, indexed 0–15, with the two frame bytes
		/// already stripped; an entry stays null until that record's preview arrives.
		/// </summary>
		private static byte[][] _preview = new byte[16][];
		private static SaveFileDialog _sfd = new SaveFileDialog();
		/// <summary>
		/// The writer and stream are reassigned for each export and shared with ProcessFrag, which
		/// writes into them.
		/// </summary>
		private static StreamWriter _stringWriter;
		private static FileStream _fileStream;
		private static bool _isRecExporting = false;
		internal static bool IsRecExporting { get { return _isRecExporting; } }
		private static int _fragCount;
		private static int _count;
		private static int _units;
		private static float _ref;
		/// <summary>
		/// A single progress dialog is reused for every export; its ShowDialog call is what keeps
		/// an export method waiting.
		/// </summary>
		private static frmRecordExportProgress dialog = new frmRecordExportProgress();

		public RecordManager(DataGridView tbl, Protocol protocol)
		{
			_protocol = protocol;
			_tbl = tbl;
			// The grid has two 16-row blocks: rows 0–15 hold records 1–8 and rows 16–31 hold
			// records 9–16, one record per column. In each block, row 0 is a black separator, row
			// 1 the bold title and rows 3–6 italic text lines. Rows 14–15 are taller because
			// DrawPreview puts the Erase and Export buttons there.
			for (int row = 0; row < 32; row++)
			{
				DataGridViewRow tblRow = new DataGridViewRow();
				DataGridViewCell[] cells = new DataGridViewCell[8];
				for (int cell = 0; cell < 8; cell++)
				{
					cells[cell] = new DataGridViewTextBoxCell();
					cells[cell].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
					if ((row == 0) || (row == 16))
						cells[cell].Style.BackColor = Color.Black;
					if ((row == 1) || (row == 17))
						cells[cell].Style.Font = new Font(tbl.Font, FontStyle.Bold);
					if ((row == 14) || (row == 15) || (row == 30) || (row == 31))
						tblRow.Height = 20;
					else
						tblRow.Height = 15;
					if (((row > 2) && (row < 7)) || ((row > 18) && (row < 23)))
					{
						cells[cell].Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
						cells[cell].Style.Font = new Font(tbl.Font, FontStyle.Italic);
					}
				}
				tblRow.Cells.AddRange(cells);
				_tbl.Rows.Add(tblRow);
			}
			tbl[0, 0].Selected = false;
			tbl.CellClick += tblRecordTable_CellClick;
		}
		public static void CommandHandler(byte[] cmd)
		{
			// Byte 0 selects the frame kind and byte 1 must be 0x01; both are stripped, so byte 0
			// of the payload passed on is the record number.
			switch (cmd[0])
			{
				case 0x0:		//Preview received
					if (cmd[1] != 0x01)
						return;
					List<byte> tcmd = cmd.ToList();
					tcmd.RemoveRange(0, 2);
					byte[] ncmd = tcmd.ToArray();
					CreatePreview(ncmd[0], ncmd);
					DrawPreview(ncmd[0]);
					break;
				case 0x01:		//Record fragment received
					if (cmd[1] != 0x01)
						return;
					List<byte> cmdf = cmd.ToList();
					cmdf.RemoveRange(0, 2);
					ProcessFrag(cmdf.ToArray());
					break;
			}
		}
		private static void ProcessFrag(byte[] fragment)
		{
			if (!_isRecExporting)
				return;
			int recNumber = fragment[0];
			int fragNumber = fragment[1];
			// The device numbers fragments from 0. After this increment fragNumber is one-based
			// and also equals the zero-based index of the next fragment to request.
			fragNumber++;
			if (fragNumber == 1)	//First measurement fragment
			{
				_count = BitConverter.ToUInt16(fragment, 3);
				// The first fragment gives three 4-byte slots to its header, so it holds 61
				// samples and each later fragment holds 64. Example: 200 samples give ceil(203/64)
				// = 4 fragments carrying 61, 64, 64 and 11 samples.
				_fragCount = (int)Math.Ceiling((3 + _count) / 64.0);
				string str = "RecordCell:; " + (recNumber + 1).ToString(defaultCI);
				_stringWriter.WriteLine(str);
				str = "Data volume:; " + _count.ToString(defaultCI);
				_stringWriter.WriteLine(str);
				str = "Mode:; " + ModeString[fragment[5]];
				_stringWriter.WriteLine(str);
				_units = fragment[6];
				_ref = BitConverter.ToSingle(fragment, 7);
				// The reference level arrives in ppb and is written in the record's own units.
				str = "Ref level:; " + UnitConverter.Convert(_ref, "ppb", UnitsString[_units]).ToString(defaultCI);
				_stringWriter.WriteLine(str);
				int count;
				if (_fragCount > 1)
					count = 61;
				else
					count = _count;
				for (int i = 0; i < count; i++)
				{
					float val = BitConverter.ToSingle(fragment, 14 + 4 * i);
					str = i.ToString(defaultCI) + "; " + val.ToString(defaultCI);
					_stringWriter.WriteLine(str);
				}
				// Each handled fragment requests the next one, so after ExportRec or LoadAll asks
				// for fragment 0 the whole transfer is driven from here.
				if (fragNumber <= _fragCount - 1)		//Another fragments expected
					_protocol.SendCommand(0xc4, new byte[] { 0x01, 0x00, (byte)recNumber, (byte)fragNumber });
				if (FragmentRecieved != null)
					FragmentRecieved(new object(), new FragmentRecievedEventArgs(_fragCount, fragNumber));
			}
			else	//Not first measurement fragment
			{
				string str;
				int count;
				if (fragNumber == _fragCount)
					count = 64 - (64 * _fragCount - _count - 3);
				else
					count = 64;
				for (int i = 0; i < count; i++)
				{
					float val = BitConverter.ToSingle(fragment, 2 + 4 * i);
					// Sample indexes continue on from the first fragment: fragment 2 starts at 61
					// and fragment 3 at 125.
					str = (i + 61 + 64 * (fragNumber - 2)).ToString(defaultCI) +
						"; " +
						val.ToString(defaultCI);
					_stringWriter.WriteLine(str);
				}
				if (fragNumber <= _fragCount - 1)
					_protocol.SendCommand(0xc4, new byte[] { 0x01, 0x00, (byte)recNumber, (byte)fragNumber });
				if (FragmentRecieved != null)
					FragmentRecieved(new object(), new FragmentRecievedEventArgs(_fragCount, fragNumber));
			}
		}
		private static void CreatePreview(int rec, byte[] pre)
		{
			_preview[rec] = (byte[])pre.Clone();
		}
		private static void DrawPreview(int rec)
		{
			// Invoke runs the grid update on the thread that owns the table.
			_tbl.Invoke(new Action(() =>
				{
					// A 0xda at payload byte 1 marks a filled record. Any other value, or a zero
					// count, is shown as empty, and the defaults below are left in place.
					bool isEmpty = (_preview[rec][1] != 0xda);
					ushort count = BitConverter.ToUInt16(_preview[rec], 2);
					byte mode = 1;
					byte units = 1;
					float reference = 0;
					float[] measurements = new float[5];
					if ((!isEmpty) && (count > 0))
					{
						mode = _preview[rec][4];
						units = _preview[rec][5];
						reference = BitConverter.ToSingle(_preview[rec], 6);
						for (int meas = 0; meas < 5; meas++)
						{
							measurements[meas] = BitConverter.ToSingle(_preview[rec], 13 + 4 * meas);
							// Preview values are shown relative to the reference level and
							// converted from ppb into the record's units.
							measurements[meas] = UnitConverter.Convert(measurements[meas] - reference, "ppb", UnitsString[units]);
						}
					}
					// DataGridView indexes cells as [column, row].
					int column = rec < 8 ? rec : rec - 8;
					// Records 0–7 use the top block and records 8–15 the bottom block; for
					// example, record 9 goes in column 1 with its title at row 17.
					int firstRow = rec < 8 ? 1 : 17;
					_tbl[column, firstRow].Value = "Record #" + (rec + 1);
					_tbl[column, firstRow].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
					_tbl[column, firstRow + 1].Value = isEmpty || count == 0 ? "empty": "";
					if ((!isEmpty) && (count > 0))
					{
						_tbl[column, firstRow + 2].Value = "Count: " + count;
						_tbl[column, firstRow + 3].Value = "Mode " + ModeString[mode];
						if (mode == 1)
							_tbl[column, firstRow + 5].Value = "Ref[ppb]: " + reference;
						else
							_tbl[column, firstRow + 5].Value = "";
						for (int cell = 0; cell < 5; cell++)
						{
							if (cell < count)
								_tbl[column, firstRow + 6 + cell].Value = measurements[cell];
							else
								_tbl[column, firstRow + 6 + cell].Value = "";
						}
						if (count > 5)
							_tbl[column, firstRow + 11].Value = "...";
						else
							_tbl[column, firstRow + 11].Value = "";
						// Button cells make these rows clickable. The click handler matches these
						// exact captions, so the text here and in tblRecordTable_CellClick must
						// stay the same.
						_tbl[column, firstRow + 14] = new DataGridViewButtonCell();
						_tbl[column, firstRow + 14].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
						_tbl[column, firstRow + 14].Value = "Export to File";
						_tbl[column, firstRow + 13] = new DataGridViewButtonCell();
						_tbl[column, firstRow + 13].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
						_tbl[column, firstRow + 13].Value = "Erase";
					}
					else
					{
						for (int row = 2; row < 15; row++)
							_tbl[column, firstRow + row].Value = "";
					}
				}));
		}
		private static void EraseRec(int rec)
		{
			// The erase command takes a one-based record number, unlike the zero-based number used
			// when requesting fragments.
			_protocol.SendCommand(0xc4, new byte[] { 0x07, (byte)(rec + 1) });
			int column = rec < 8 ? rec : rec - 8;
			int firstRow = rec < 8 ? 1 : 17;
			_tbl[column, firstRow + 1].Value = "empty";
			for (int row = 2; row < 15; row++)
			{
				_tbl[column, firstRow + row].Value = "";
				if ((row == 13) || (row == 14))
					_tbl[column, firstRow + row] = new DataGridViewTextBoxCell();
			}
		}
		public static void EraseAll()
		{
			if (MessageBox.Show("Are you sure, you want to erase all records?", "Warning!", MessageBoxButtons.OKCancel) == DialogResult.OK)
			{
				// One command erases every record on the device; the grid is then cleared the same
				// way EraseRec clears a single record.
				_protocol.SendCommand(0xc4, new byte[] { 0x08 });
				for (int rec = 0; rec < 16; rec++)
				{
					int column = rec < 8 ? rec : rec - 8;
					int firstRow = rec < 8 ? 1 : 17;
					_tbl[column, firstRow + 1].Value = "empty";
					for (int row = 2; row < 15; row++)
					{
						_tbl[column, firstRow + row].Value = "";
						if ((row == 13) || (row == 14))
							_tbl[column, firstRow + row] = new DataGridViewTextBoxCell();
					}
				}
			}
		}
		public static void ExportRec(int rec)
		{
			_sfd.RestoreDirectory = true;
			_sfd.Filter = "data files|*.csv";
			if (_sfd.ShowDialog() == DialogResult.OK)
			{
				try
				{
					_fileStream = new FileStream(_sfd.FileName, FileMode.Create);
					_stringWriter = new StreamWriter(_fileStream);
					dialog.Text = "Exporting record " + (rec + 1) + "...";
					// The flag is set before the first request so that ProcessFrag accepts the
					// reply.
					_isRecExporting = true;
					_protocol.SendCommand(0xc4, new byte[] { 0x01, 0x00, (byte)rec, 0x00 });
					// ShowDialog waits until the progress dialog closes on the last fragment or on
					// Cancel. Closing the writer then writes out what has been received, which
					// after Cancel is a partial file.
					dialog.ShowDialog();
					_isRecExporting = false;
					_stringWriter.Close();
				}
				catch (Exception ex)
				{
					_isRecExporting = false;
					if (_fileStream != null)
						_fileStream.Close();
					MessageBox.Show(ex.Message, "Error");
				}
			}
		}
		private static void tblRecordTable_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			DataGridViewCell cell = ((DataGridView)sender)[e.ColumnIndex, e.RowIndex];
			// Rows past 15 belong to the lower block, so there the column maps to records 8–15.
			int rec = cell.RowIndex > 15 ? cell.ColumnIndex + 8 : cell.ColumnIndex;
			// Only the button captions start an action; clicks on empty or text cells do nothing.
			if (cell.Value == null)
				return;
			switch (cell.Value.ToString())
			{
				case "Erase":
					if (MessageBox.Show("Are you sure, you want to erase record?", "Warning!", MessageBoxButtons.OKCancel) == DialogResult.OK)
						EraseRec(rec);
					break;
				case "Export to File":
					ExportRec(rec);
					break;
			}
		}
		public void LoadAll()
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog();
			if (fbd.ShowDialog() == DialogResult.OK)
			{
				for (int rec = 0; rec < 16; rec++)
				{
					// Records whose preview has not arrived are skipped. A nonzero byte at index 2
					// or 3 means a nonzero count.
					if (_preview[rec] != null && _preview[rec][1] == 0xda && _preview[rec][2] + _preview[rec][3] > 0)
					{
						try
						{
							// Each record goes to recN.csv in the chosen folder, where N is the
							// one-based record number; an existing file is overwritten.
							_fileStream = new FileStream(fbd.SelectedPath + "\\rec" + (rec + 1) + ".csv", FileMode.Create);
							_stringWriter = new StreamWriter(_fileStream);
							dialog.Text = "Exporting record " + (rec + 1) + "...";
							_isRecExporting = true;
							_protocol.SendCommand(0xc4, new byte[] { 0x01, 0x00, (byte)rec, 0x00 });
							// Cancel stops the whole batch and leaves later records unexported; an
							// error does the same.
							if (dialog.ShowDialog() != DialogResult.Cancel)
							{
								_isRecExporting = false;
								_stringWriter.Close();
							}
							else
							{
								_isRecExporting = false;
								_stringWriter.Close();
								break;
							}
						}
						catch (Exception ex)
						{
							_isRecExporting = false;
							if (_fileStream != null)
								_fileStream.Close();
							MessageBox.Show(ex.Message, "Error");
							break;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Carries progress for one fragment: the total count and the one-based number just handled.
	/// The dialog closes when the two are equal.
	/// </summary>
	class FragmentRecievedEventArgs : EventArgs
	{
		public int FragCount { get; private set; }
		public int FragNumber { get; private set; }
		public FragmentRecievedEventArgs(int fragCount, int fragNumber)
		{
			this.FragCount = fragCount;
			this.FragNumber = fragNumber;
		}
	}
}
