// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.dll), written from ST.UartFTDI's calls
// alone. It does the work through System.IO.Ports.SerialPort: the device description names the
// serial device to open.
using System;
using System.IO.Ports;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// This stub's FT_STATUS has four members, so FT_DEVICE_NOT_FOUND is 1 and FT_IO_ERROR is
        /// 3. FTDI's wrapper has FT_INVALID_HANDLE and more, which gives those two the values 2 and
        /// 4.
        /// </summary>
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public static class FT_DATA_BITS { public const byte FT_BITS_8 = 8; }

        public static class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public static class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
            public const byte FT_PARITY_ODD = 1;
            public const byte FT_PARITY_EVEN = 2;
            public const byte FT_PARITY_MARK = 3;
            public const byte FT_PARITY_SPACE = 4;
        }

        public static class FT_FLOW_CONTROL { public const ushort FT_FLOW_NONE = 0; }

        public static class FT_PURGE
        {
            public const uint FT_PURGE_RX = 1;
            public const uint FT_PURGE_TX = 2;
        }

        private SerialPort _port;

        public FT_STATUS OpenByDescription(string description)
        {
            if (_port != null && _port.IsOpen)
                return FT_STATUS.FT_OK;
            try
            {
                _port = new SerialPort(description);
                _port.Open();
                return FT_STATUS.FT_OK;
            }
            catch
            {
                _port = null;
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }

        public FT_STATUS Close()
        {
            return Do(() => _port.Close());
        }

        /// <summary>
        /// FTDI's wrapper sends a reset to the device; this stub only discards both buffers.
        /// </summary>
        public FT_STATUS ResetDevice()
        {
            return Purge(FT_PURGE.FT_PURGE_RX | FT_PURGE.FT_PURGE_TX);
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return Do(() => _port.BaudRate = (int)baudRate);
        }

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return Do(() =>
            {
                _port.DataBits = dataBits;
                _port.StopBits = stopBits == FT_STOP_BITS.FT_STOP_BITS_2 ? StopBits.Two : StopBits.One;
                _port.Parity = (Parity)parity;  // FT_PARITY's values are Parity's
            });
        }

        /// <summary>
        /// FT_FLOW_NONE is the only flow control defined here.
        /// </summary>
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff)
        {
            // This stub ignores flowControl, xon and xoff and always sets no handshake. FTDI's
            // wrapper applies the RTS/CTS, DTR/DSR or XON/XOFF control that is asked for.
            return Do(() => _port.Handshake = Handshake.None);
        }

        /// <summary>
        /// A timeout of 0 waits without end.
        /// </summary>
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            return Do(() =>
            {
                _port.ReadTimeout = readTimeout == 0 ? SerialPort.InfiniteTimeout : (int)readTimeout;
                _port.WriteTimeout = writeTimeout == 0 ? SerialPort.InfiniteTimeout : (int)writeTimeout;
            });
        }

        public FT_STATUS Purge(uint purgeMask)
        {
            return Do(() =>
            {
                if ((purgeMask & FT_PURGE.FT_PURGE_RX) != 0)
                    _port.DiscardInBuffer();
                if ((purgeMask & FT_PURGE.FT_PURGE_TX) != 0)
                    _port.DiscardOutBuffer();
            });
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            uint available = 0;
            FT_STATUS status = Do(() => available = (uint)_port.BytesToRead);
            rxQueue = available;
            return status;
        }

        /// <summary>
        /// Reads until numBytesToRead bytes have come or the read timeout has passed.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint read = 0;
            FT_STATUS status = Do(() =>
            {
                try
                {
                    while (read < numBytesToRead)
                        read += (uint)_port.Read(dataBuffer, (int)read, (int)(numBytesToRead - read));
                }
                catch (TimeoutException) { }
            });
            numBytesRead = read;
            return status;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = Do(() => _port.Write(dataBuffer, 0, numBytesToWrite));
            numBytesWritten = status == FT_STATUS.FT_OK ? (uint)numBytesToWrite : 0;
            return status;
        }

        private FT_STATUS Do(Action action)
        {
            if (_port == null || !_port.IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                action();
                return FT_STATUS.FT_OK;
            }
            catch
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }
    }
}
