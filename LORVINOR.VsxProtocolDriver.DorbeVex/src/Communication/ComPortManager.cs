/*
 * Drives one shared serial port through a single ComPortManager instance. The first create call
 * builds it, later create calls only retune the line settings, and Connect opens the port; after
 * that, Write and Read exchange raw byte blocks for the protocol layers that use IComDevice. Every
 * setting and I/O call locks on the wrapped SerialPortEx, so a settings change, a write and a
 * multi-chunk read from different threads never interleave on the port. Write first drops unread
 * input, so Read sees only bytes that arrive after the request, and large reads report progress
 * through vsxDataProgress.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    public class ComPortManager : IComDevice
    {
        /// <summary>
        /// Optional callback that Read invokes only for reads larger than 65537 bytes, passing the
        /// bytes received so far and the total requested.
        /// </summary>
        public VsxDataProgressEventHandler vsxDataProgress;

        public delegate void VsxDataProgressEventHandler(int currentSize, int completeSize);

        private Stream currentBaseStream;
        /// <summary>
        /// The single instance handed out by both create overloads; it is assigned only while still
        /// null, so it is never replaced once created.
        /// </summary>
        private static ComPortManager mRef;
        private SerialPortEx mSerialPort = new SerialPortEx();
             


        private object mReadLock = new object();

        /// <summary>
        /// Used by the parameterless create; it sets only a one-second read timeout and leaves port
        /// name, line settings, buffer sizes and write timeout at the SerialPort defaults.
        /// </summary>
        private ComPortManager()
        {
            mSerialPort.ReadTimeout = 1000;
        }

        private ComPortManager(string portName, int baudrate, Parity parity, int databits, StopBits stopBits)
        {
            mSerialPort.PortName = portName;
            mSerialPort.BaudRate = baudrate;
            mSerialPort.Parity = parity;
            mSerialPort.DataBits = databits;
            mSerialPort.StopBits = stopBits;
            mSerialPort.ReadTimeout = 1000;
            mSerialPort.WriteTimeout = 10000;

            mSerialPort.ReadBufferSize = 512000;
            mSerialPort.WriteBufferSize = 512000;
            mSerialPort.RtsEnable = true;
            mSerialPort.DtrEnable = true;
            // Setting ParityReplace to 0 turns off substitution of bytes received with parity
            // errors; any exception from this setting is ignored so construction still completes.
            try
            {
                mSerialPort.ParityReplace = 0;
            }
            catch (Exception e)
            {
            }
        }

        public static ComPortManager create()
        {
            if (mRef == null)
            {
                mRef = new ComPortManager();
            }
            return mRef;
        }

        /// <summary>
        /// Builds the instance with the full configuration only on first use. On later calls it
        /// updates just port name, baud rate, parity, data bits and stop bits, so timeouts, buffer
        /// sizes and RTS/DTR stay as the first construction left them.
        /// </summary>
        public static ComPortManager create(string portName, int baudrate, Parity parity, int databits, StopBits stopBits)
        {
            if (mRef == null)
            {
                mRef = new ComPortManager(portName, baudrate, parity, databits, stopBits);
            }
            else
            {
                mRef.PortName = portName;
                mRef.BaudRate = baudrate;
                mRef.Parity = parity;
                mRef.DataBits = databits;
                mRef.StopBits = stopBits;
            }
            return mRef;
        }

        /// <summary>
        /// This and the other settings below lock on the port object, the same lock Read and Write
        /// hold, so a setting never changes in the middle of a transfer.
        /// </summary>
        public string PortName
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.PortName;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.PortName = value;
                }
            }
        }

        public int BaudRate
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.BaudRate;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.BaudRate = value;
                }
            }
        }

        public Parity Parity
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.Parity;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.Parity = value;
                }
            }
        }

        public int DataBits
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.DataBits;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.DataBits = value;
                }
            }
        }

        public StopBits StopBits
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.StopBits;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.StopBits = value;
                }
            }
        }

        public int InfiniteTimeout
        {
            get { return System.IO.Ports.SerialPort.InfiniteTimeout; }
        }

        public int ReadTimeout
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.ReadTimeout;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.ReadTimeout = value;
                }
            }
        }

        public int WriteTimeout
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.WriteTimeout;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.WriteTimeout = value;
                }
            }
        }

        public Handshake Handshake
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.Handshake;
                }
            }
            set
            {
                lock (mSerialPort)
                {
                    mSerialPort.Handshake = value;
                }
            }
        }

        public void Connect()
        {
            lock (mSerialPort)
            {
                mSerialPort.Open();
                // Open is called through the SerialPortEx field, so its own Open runs and keeps
                // the base stream for its Dispose.
                currentBaseStream = mSerialPort.BaseStream;
            }
        }

        public void Disconnect()
        {
            lock (mSerialPort)
            {
                // Closes the base stream before the port; any exception, such as BaseStream
                // throwing when the port was never opened, is ignored, so Disconnect can be called
                // in any state.
                try
                {
                    mSerialPort.BaseStream.Close();
                    mSerialPort.Close();
                }
                catch (Exception e)
                {
                }
            }
        }

        public bool Connected
        {
            get
            {
                try
                {
                    lock (mSerialPort)
                    {
                        return mSerialPort.IsOpen;
                    }
                }
                catch (Exception e)
                {
                    return false;
                }
            }
        }

        public bool DataAvailable
        {
            get
            {
                lock (mSerialPort)
                {
                    return mSerialPort.BytesToRead != 0;
                }
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (mSerialPort)
            {
                // Unread bytes from an earlier exchange are dropped before sending, so the next
                // Read starts at the reply to this request.
                mSerialPort.DiscardInBuffer();
                mSerialPort.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Blocks until exactly count bytes are placed from buffer[offset], reading in as many
        /// chunks as the port delivers. For example, a 100000-byte read fires the callback with (0,
        /// 100000) and then with the running total after each chunk. An IOException stops the loop
        /// and returns the partial total, while a TimeoutException from SerialPort.Read after
        /// ReadTimeout passes out to the caller.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (vsxDataProgress != null)
            {
                if (count > 65537)
                {
                    vsxDataProgress.Invoke(0, count);
                }
            }
            int byteAvailable = 0;
            lock (mSerialPort)
            {
                do
                {
                    try
                    {
                        // Each call may return fewer bytes than asked, so the target offset and
                        // the remaining count both move by the running total.
                        byteAvailable += mSerialPort.Read(buffer, offset + byteAvailable, count - byteAvailable);
                    }
                    catch (IOException e)
                    {
                        break;
                    }
                    if (vsxDataProgress != null)
                    {
                        if (count > 65537)
                        {
                            vsxDataProgress.Invoke(byteAvailable, count);
                        }
                    }
                } while (byteAvailable != count);
            }
            return byteAvailable;
        }

        /// <summary>
        /// Returns the next byte, or -1 when the read throws for any reason, including a read
        /// timeout.
        /// </summary>
        public int ReadByte()
        {
            lock (mSerialPort)
            {
                try
                {
                    return mSerialPort.ReadByte();
                }
                catch
                {

                }
            }
            return -1;
        }

        public void DiscardInBuffer()
        {
            lock (mSerialPort)
            {
                mSerialPort.DiscardInBuffer();
            }
        }
    }
}
