/*
 * Builds a Protocol over the given UART and hangs a RecordManager and a Bootloader on it, then
 * starts the link. Incoming messages are split by code: 0xC4 goes to RecordManager's static
 * handler and every other code goes to the bootloader. The buttons send record previews, export,
 * erase, or start a flash. During a flash a timer polls the bootloader's progress until a
 * completion event, marshalled onto the UI thread, stops it.
 */
using System;
using System.Windows.Forms;
using ST;

namespace LaserGasTestApplication
{
	public partial class frmMain : Form
	{
		private Protocol _protocol;
		private RecordManager _recordManager;
		private Bootloader _bootloader;

		internal frmMain(IUart uart)
		{
			InitializeComponent();
			Text += " " + AutoVersion.GetVersion();
			// Seeds the converter from the control's designer value (1) so it is set before any
			// ValueChanged fires.
			UnitConverter.LeakageCoeff = (float)nudLeakageCoeff.Value;
			_protocol = new Protocol(uart, 0xC0, 0x00, 0xC0, 0x01, 1000, 260);
			// Both events come on the protocol's threads.
			_protocol.StatusChanged += (s, e) => BeginInvoke(new Action(() =>
				lblStatus.Text = e.Status ? "Connected" : "Not connected"));
			_protocol.MessageRecieved += Protocol_MessageRecieved;
			_recordManager = new RecordManager(tblRecords, _protocol);
			_bootloader = new Bootloader(_protocol);
			_bootloader.MbFlashComplete += (s, e) => BeginInvoke(new Action(() => FlashComplete("MB")));
			_bootloader.HhtFlashComplete += (s, e) => BeginInvoke(new Action(() => FlashComplete("HHT")));
			// Started last, after every handler is attached, so no early status change or message
			// goes unheard.
			_protocol.Start();
		}

		private void Protocol_MessageRecieved(object sender, Protocol.MessageRecievedEventArgs e)
		{
			if (e.RecievedMessage.Code == 0xC4)
				RecordManager.CommandHandler(e.RecievedMessage.Params);
			else
				_bootloader.MessageHandler(e.RecievedMessage);
		}

		/// <summary>
		/// Sixteen previews for records 0 to 15, each with the record number as the third data
		/// byte.
		/// </summary>
		private void btnReadRecords_Click(object sender, EventArgs e)
		{
			// Preview requests; the replies fill the table.
			for (byte rec = 0; rec < 16; rec++)
				_protocol.SendCommand(0xC4, 0x00, 0x00, rec);
		}

		private void btnExportAll_Click(object sender, EventArgs e)
		{
			_recordManager.LoadAll();
		}

		private void btnEraseAll_Click(object sender, EventArgs e)
		{
			RecordManager.EraseAll();
		}

		private void nudLeakageCoeff_ValueChanged(object sender, EventArgs e)
		{
			UnitConverter.LeakageCoeff = (float)nudLeakageCoeff.Value;
		}

		private void btnFlashMb_Click(object sender, EventArgs e)
		{
			if (ofdFirmware.ShowDialog() == DialogResult.OK)
				LoadFirmware(Bootloader.Target.Mb, ofdFirmware.FileName);
		}

		private void btnFlashHht_Click(object sender, EventArgs e)
		{
			if (ofdFirmware.ShowDialog() == DialogResult.OK)
				LoadFirmware(Bootloader.Target.Hht, ofdFirmware.FileName);
		}

		internal void LoadFirmware(Bootloader.Target target, string path)
		{
			// The file is read first, so an unreadable file leaves the device untouched and the
			// timer stopped.
			if (!_bootloader.ReadFW(path))
			{
				MessageBox.Show("Can't read the firmware file " + path, "Error");
				return;
			}
			pbFlash.Value = 0;
			tmrFlash.Start();
			_bootloader.StartBootloader(target);
			_bootloader.StartLoad(target);
		}

		private void tmrFlash_Tick(object sender, EventArgs e)
		{
			// GetProgress gives a percentage (25, 50 or 75 in the tests), and the cast truncates
			// it.
			pbFlash.Value = (int)_bootloader.GetProgress();
		}

		private void FlashComplete(string target)
		{
			tmrFlash.Stop();
			// Set to 100 here because the last tick may have read less before completion.
			pbFlash.Value = 100;
			MessageBox.Show(target + " firmware is loaded", "Flash");
		}
	}
}
