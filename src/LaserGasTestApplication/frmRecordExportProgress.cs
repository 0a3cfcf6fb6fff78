using System;
using System.Windows.Forms;
using System.Threading;

namespace LaserGasTestApplication
{
	public partial class frmRecordExportProgress : Form
	{
		public frmRecordExportProgress()
		{
			InitializeComponent();
			RecordManager.FragmentRecieved += new RecordManager.FragmentRecievedEventHandler(RecordManager_FragmentRecieved);
		}

		private void frmRecordExportProgress_Load(object sender, EventArgs e)
		{
			progressBar.Value = 0;
		}
		private void RecordManager_FragmentRecieved(object sender, FragmentRecievedEventArgs e)
		{
			// Invoke needs a window handle, and fragment events can arrive before ShowDialog has
			// created it, so this waits for the handle while the export runs. The handle is
			// destroyed when the dialog closes, so a late fragment is dropped.
			while (!this.IsHandleCreated)
			{
				if (!RecordManager.IsRecExporting)
					return;
				Thread.Sleep(1);
			}
			progressBar.Invoke(new Action(() =>
				{
					if (e.FragCount > 1)
						progressBar.Maximum = e.FragCount;
					progressBar.Increment(1);
					// The dialog closes with OK only when the last fragment arrives.
					if (e.FragNumber == e.FragCount)
					{
						DialogResult = DialogResult.OK;
						this.Close();
					}
				}));
		}
	}
}
