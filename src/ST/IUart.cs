/*
 * Declares a serial port interface: configure it with Init, start or stop it, and read or write
 * raw bytes.
 */
using System.IO.Ports;

namespace ST
{
	interface IUart
	{
		void Init(string port, int baudRate, Parity parity, StopBits stopBits);
		void Start();
		void Stop();
		byte[] ReadBytes();
		void WriteBytes(byte[] bytes);
		bool IsOpen { get; }
		void SetPortName(string name);
		int BytesToRead();
	}
}
