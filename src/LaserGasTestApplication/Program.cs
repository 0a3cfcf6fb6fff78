using System;
using System.Windows.Forms;
using ST;

namespace LaserGasTestApplication
{
	static class Program
	{
		/// <summary>
		/// The first argument is the FTDI device description of the cable.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			UartFTDI uart = new UartFTDI();
			uart.Init(args.Length > 0 ? args[0] : "");
			Application.Run(new frmMain(uart));
		}
	}
}
