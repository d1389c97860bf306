/*
 * Carries a byte stream over a serial port using a framed protocol: each frame opens and closes
 * with a raw marker byte and holds a version byte, a flag header, optional fields and payload,
 * with marker, escape and EOL bytes escaped inside. Connect sends a handshake request and waits
 * for the sync reply that ReadSome detects on the port's DataReceived event. It then sends a
 * SYN|WIN frame with a random id and its buffer size, and waits for the peer's SYN to echo that
 * id. Incoming frames are parsed on the event thread into Packet objects: their WIN increments add
 * to the send credit and their payload goes into _inputBuffer. Write blocks until the peer's
 * credit covers each chunk, and Read drains _inputBuffer and hands credit back through WIN frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Timers;
using LORVINOR.Foundation.Communication.Vsx.IO;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class UsbVcpAdapter : StreamAdapter, IVsxStreamResource
    {
        private readonly SerialPort _serialPort;
        /// <summary>
        /// Static field that the constructor points at the newest instance, so each new adapter
        /// replaces the previous one here.
        /// </summary>
        private static UsbVcpAdapter _self;
        private const byte HeaderConst = 0xC0;
        private const byte VersionByte = 0x1;
        /// <summary>
        /// Set when ReadSome sees the sync reply or InterpretPacket sees the matching SYN; Connect
        /// waits on it once for each of those two handshake steps.
        /// </summary>
        private AutoResetEvent _autoResetWaitForResponse;
        /// <summary>
        /// Set on every incoming WIN frame so that a blocked Write checks its credit again.
        /// </summary>
        private AutoResetEvent _autoResetWaitForBuffersize;
        /// <summary>
        /// Set after a packet leaves bytes in _inputBuffer; Read waits on it for 500 ms at a time.
        /// </summary>
        private AutoResetEvent _autoResetWaitForInputData;
        /// <summary>
        /// Size of the receive window. It is the credit announced in the SYN frame, and it also
        /// caps how many raw bytes one frame read takes before it returns.
        /// </summary>
        private const int _inputBufferSize = 512;
        /// <summary>
        /// Bytes the peer has said it can still accept. Write subtracts each chunk sent and
        /// incoming WIN frames add to it.
        /// </summary>
        private int _otherBufferCapacity;
        /// <summary>
        /// Credit freed by Read but not yet announced to the peer. It starts at the buffer size,
        /// drops to zero each time it is announced, and triggers a WIN frame once it reaches 256.
        /// </summary>
        private int _capacityToBeAnnounced;
        /// <summary>
        /// Stays false until the sync reply is seen; until then each ReadSome call first tries to
        /// read that reply.
        /// </summary>
        private bool _synced;
        /// <summary>
        /// These four running totals are updated by the send, receive and announce paths, but flow
        /// control reads only _otherBufferCapacity and _capacityToBeAnnounced.
        /// </summary>
        private int _totalPayloadBytesSent;
        private int _totalPayloadBytesReceived;
        private int _totalOwnCapacity;
        private int _totalOtherCapacity;
        /// <summary>
        /// _writeLock keeps the bytes of one frame together on the port. _inputBufferLock guards
        /// _inputBuffer between the event thread and Read.
        /// </summary>
        private object _writeLock = new Object();
        private object _inputBufferLock = new Object();
        private Queue<byte> _inputBuffer = new Queue<byte>();
        /// <summary>
        /// The value -1 means no handshake is pending. Connect sets a random id, and
        /// InterpretPacket resets it to -1 once the peer's SYN echoes it.
        /// </summary>
        private int _connectionId = -1;
        private int WriteData_Counter;

        // constants
        private const int SerialProtocolMarker = 0xC0; // 192
        /// <summary>
        /// Inside a frame, a marker, escape or EOL byte is sent as the escape byte followed by its
        /// matching Escaped value. A raw marker therefore appears only at frame edges, and a raw
        /// EOL never appears.
        /// </summary>
        private const int SerialProtocolEscape = 0xDB; // 219
        private const int SerialProtocolEOL = 0xFF; // 255
        private const int SerialProtocolEscapedMarker = 0xDC; // 220
        private const int SerialProtocolEscapedEscape = 0xDD; // 221
        private const int SerialProtocolEscapedEOL = 0xDE; // 222

        /// <summary>
        /// Hooks DataReceived so that ReadSome runs on the port's event thread. Reads never time
        /// out, so a frame read waits for all of its bytes.
        /// </summary>
        public UsbVcpAdapter(SerialPort serialPort)
        {
            _capacityToBeAnnounced = _inputBufferSize;
            _serialPort = serialPort;
            _serialPort.ReadTimeout = InfiniteTimeout;
            _serialPort.DataReceived += _serialPort_DataReceived;
            _autoResetWaitForResponse = new AutoResetEvent(false);
            _autoResetWaitForBuffersize = new AutoResetEvent(false);
            _autoResetWaitForInputData = new AutoResetEvent(false);
            _self = this;
        }

        ~UsbVcpAdapter()
        {
            _serialPort.DataReceived -= _serialPort_DataReceived;
        }

        /// <summary>
        /// A WIN frame is due once 256 or more bytes of credit are owed. For example, after Read
        /// takes 300 bytes, 300 &gt;= 256, so a frame announcing 300 goes out.
        /// </summary>
        private bool MustSendWinFrame()
        {
            return (_capacityToBeAnnounced >= 0x100);
        }

        /// <summary>
        /// Runs on the serial port's event thread, and all frame parsing and packet handling start
        /// from here.
        /// </summary>
        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            ReadSome();
        }

        /// <summary>
        /// The value -1 matches SerialPort.InfiniteTimeout.
        /// </summary>
        public int InfiniteTimeout
        {
            get
            {
                return -1;
            }
        }

        public int ReadTimeout
        {
            get { return _serialPort.ReadTimeout; }
            set { _serialPort.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _serialPort.WriteTimeout; }
            set { _serialPort.WriteTimeout = value; }
        }

        /// <summary>
        /// Each chunk of up to 21 characters becomes one frame: marker, version, empty header,
        /// escaped data, marker. For example, 50 characters go out as frames of 21, 21 and 8, and
        /// the first needs at least 21 bytes of credit.
        /// </summary>
        public void Write(string dataToWrite)
        {
            while (dataToWrite != String.Empty)
            {
                string chunk = dataToWrite.Substring(0, Math.Min(dataToWrite.Length, 21));
                // The check repeats after each signal because one WIN frame may grant less credit
                // than the chunk needs. Each wait is limited to 30 s.
                while (_otherBufferCapacity < chunk.Length)
                {
                    bool result = _autoResetWaitForBuffersize.WaitOne(30000);
                    if (result == false)
                        throw new Exception("no new buffer size received since 5 sec");
                }
                lock (_writeLock)
                {
                    // The opening marker goes out unescaped. The version and header bytes pass
                    // through escaping just like payload.
                    WriteByteUnescaped(SerialProtocolMarker);
                    WriteByte(VersionByte);
                    WriteHeader(Headertype.None);
                    if (!WriteData(chunk))
                        throw new Exception("Error writing to device");

                    WriteByteUnescaped(SerialProtocolMarker);

                    // Credit drops by the character count, which equals the byte count under
                    // Latin-1.
                    Interlocked.Add(ref _totalPayloadBytesSent, chunk.Length);
                    Interlocked.Add(ref _otherBufferCapacity, -chunk.Length);
                }

                if (chunk.Length < dataToWrite.Length)
                {
                    dataToWrite = dataToWrite.Substring(chunk.Length);
                }
                else
                {
                    dataToWrite = String.Empty;
                }
            }
        }

        /// <summary>
        /// Does nothing if the port is already open, and returns without error if opening fails, so
        /// callers should check Connected afterwards. The handshake has two steps, each with a 3 s
        /// wait on _autoResetWaitForResponse; a timeout in either step closes the port.
        /// </summary>
        public void Connect()
        {
            if (!_serialPort.IsOpen)
            {
                try
                {
                    _serialPort.Open();
                }
                catch
                {
                    return;
                }

                // The two request bytes go out without frame markers around them.
                WriteByteArray(new byte[] { 0xAC, (byte)83 }, 0, 2);

                // On timeout this sends a bare RST header byte, closes the port and gives up.
                if (!_autoResetWaitForResponse.WaitOne(3000))
                {
                    lock (_writeLock)
                    {
                        WriteHeader(Headertype.RST);
                    }
                    try
                    {
                        _serialPort.Close();
                    }
                    catch
                    {
                        return;
                    }
                    _synced = false;
                    _otherBufferCapacity = 0;
                    return;
                }

                // Next excludes its upper bound, so the id falls in 0..65534 and always fits the
                // two bytes that WriteConnectionId writes.
                _connectionId = new Random().Next(0, 65535);
                // Takes all pending credit (512 after construction or Disconnect) and sets it to
                // zero, so the SYN frame announces it once.
                int bufferSize = Interlocked.Exchange(ref _capacityToBeAnnounced, 0);
                lock (_writeLock)
                {
                    WriteByteUnescaped(SerialProtocolMarker);
                    WriteByte(VersionByte);
                    WriteHeader(Headertype.SYN | Headertype.WIN);
                    WriteConnectionId(_connectionId);
                    WriteBufferDelta(bufferSize);
                    WriteByteUnescaped(SerialProtocolMarker);
                    // Overwrites the amount WriteBufferDelta has just added with the buffer size
                    // itself.
                    _totalOwnCapacity = _inputBufferSize;
                }

                // On success the method returns with the port open, and InterpretPacket has
                // already reset _connectionId to -1. On timeout the port is closed as in the first
                // step.
                if (!_autoResetWaitForResponse.WaitOne(3000))
                {
                    lock (_writeLock)
                    {
                        WriteHeader(Headertype.RST);
                    }
                    try
                    {
                        _serialPort.DiscardInBuffer();
                        _serialPort.Close();
                    }
                    catch
                    {
                        return;
                    }
                    _synced = false;
                    _otherBufferCapacity = 0;
                }
            }
        }

        /// <summary>
        /// SendFin and SendRst each write a frame holding only the version and one header flag,
        /// with no payload.
        /// </summary>
        private void SendFin()
        {
            lock (_writeLock)
            {
                WriteByteUnescaped(SerialProtocolMarker);
                WriteByte(VersionByte);
                WriteHeader(Headertype.FIN);
                WriteByteUnescaped(SerialProtocolMarker);
            }
        }

        private void SendRst()
        {
            lock (_writeLock)
            {
                WriteByteUnescaped(SerialProtocolMarker);
                WriteByte(VersionByte);
                WriteHeader(Headertype.RST);
                WriteByteUnescaped(SerialProtocolMarker);
            }
        }

        /// <summary>
        /// Sends FIN then RST, waits in 10 ms steps for the output buffer to drain, discards unread
        /// input and closes the port. It then clears sync state and send credit, and restores the
        /// pending credit to the full buffer size so a later Connect announces 512 again. It
        /// returns false only if a step throws; the write helpers swallow their own failures, so a
        /// closed port does not stop the sequence. _inputBuffer is left as it is.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                SendFin();
                SendRst();
                if (_serialPort.IsOpen == true)
                {
                    while (_serialPort.BytesToWrite > 0)
                        Thread.Sleep(10);
                    _serialPort.DiscardInBuffer();
                    _serialPort.Close();
                }
                _synced = false;
                _otherBufferCapacity = 0;
                _capacityToBeAnnounced = _inputBufferSize;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws away bytes still waiting in the port's driver buffer; exceptions, such as from a
        /// closed port, are ignored.
        /// </summary>
        public void DiscardInBuffer()
        {
            try
            {
                _serialPort.DiscardInBuffer();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Only the first frame read after construction skips bytes up to a marker; later reads
        /// start right after the previous closing marker. Nothing sets this back to true.
        /// </summary>
        private bool firstPacket = true;
        /// <summary>
        /// Empty frames are skipped. A closing marker is consumed as the end of one frame, so the
        /// next opening marker ends an empty frame at once, and the loop reads again to get the
        /// real one. The first byte left must be version 1, and the rest goes to Packet.
        /// </summary>
        private Packet ReadPacket()
        {
            Queue<byte> serialProtocolFrame = null;
            do
            {
                serialProtocolFrame = ReadSerialProtocolFrame();
            } while (serialProtocolFrame.Count == 0);
            int Version = (int)serialProtocolFrame.Dequeue();
            if (Version != 1)
            {
                throw new ApplicationException("Invalid frame version: " + Version.ToString() + ". Only supported version is 1");
            }
            return new Packet(serialProtocolFrame);
        }

        /// <summary>
        /// Reads and unescapes bytes until a marker ends the frame; the marker itself is not
        /// returned. With no marker, the loop stops after 512 raw bytes and returns a partial
        /// frame, but it never stops right after an escape byte because that pair must be
        /// completed. A raw EOL, or an escape followed by anything other than the three escaped
        /// codes, throws.
        /// </summary>
        private Queue<byte> ReadSerialProtocolFrame()
        {
            Queue<byte> singleFrame = new Queue<byte>();
            int currentByte = 0x00;
            if (firstPacket)
            {
                // Discards bytes before the first marker, so a read that begins mid-stream moves
                // to a frame boundary.
                do
                {
                    currentByte = _serialPort.ReadByte();
                    if (currentByte == SerialProtocolEOL)
                    {
                        throw new ApplicationException("An EOL byte was received. Terminating the connection.");
                    }
                } while (currentByte != SerialProtocolMarker);
                firstPacket = false;
            }

            bool previousWasEscape = false;
            bool terminationFound = false;
            for (int i = 0; (terminationFound == false && i < _inputBufferSize) || previousWasEscape; ++i)
            {
                currentByte = _serialPort.ReadByte();

                // Return value of ReadByte(): "The byte, cast to an Int32, or -1 if the end of the stream has been read."
                if (currentByte > SerialProtocolEOL || currentByte < 0) // Should already be impossible, but one never knows...
                {
                    throw new ApplicationException("Invalid byte value read. Maybe EOF?");
                }

                // For example, the pair DB DC decodes to C0, DB DD decodes to DB, and DB DE
                // decodes to FF.
                if (previousWasEscape)
                {
                    switch (currentByte)
                    {
                        case SerialProtocolEscapedMarker:
                            singleFrame.Enqueue(SerialProtocolMarker);
                            break;
                        case SerialProtocolEscapedEscape:
                            singleFrame.Enqueue(SerialProtocolEscape);
                            break;
                        case SerialProtocolEscapedEOL:
                            singleFrame.Enqueue(SerialProtocolEOL);
                            break;

                        default:
                            if (currentByte == SerialProtocolEOL)
                            {
                                throw new ApplicationException("An EOL byte was received. Terminating the connection.");
                            }
                            throw new ApplicationException("Invalid escaped character.");
                    }

                    previousWasEscape = false;
                    continue;
                }

                if (currentByte == SerialProtocolEscape)
                {
                    previousWasEscape = true;
                    continue;
                }

                // Skipping to the loop condition ends the frame here, since previousWasEscape is
                // false.
                if (currentByte == SerialProtocolMarker)
                {
                    terminationFound = true;
                    continue;
                }

                if (currentByte == SerialProtocolEOL)
                {
                    throw new ApplicationException("An EOL byte was received. Terminating the connection.");
                }

                singleFrame.Enqueue((byte)currentByte);
            }

            return singleFrame;
        }

        /// <summary>
        /// Handles the header flags in the order SYN, WIN, RST, FIN, then queues any payload. A SYN
        /// finishes Connect only if it echoes the pending id. The id then becomes -1, which a
        /// UInt16 id can never match, so later SYNs are ignored until the next Connect.
        /// </summary>
        private void InterpretPacket(Packet packet)
        {
            if (packet.SynFlag == true && packet.ConnectionId == _connectionId)
            {
                _connectionId = -1;
                if(_autoResetWaitForResponse != null)
                _autoResetWaitForResponse.Set();
            }

            if (packet.WinFlag == true)
            {
                // Keeps the credit sum from going past int.MaxValue. Each increment is at most
                // 65535 because it is read as a UInt16.
                if (_otherBufferCapacity > int.MaxValue - packet.WindowSizeIncrement)
                {
                    throw new ApplicationException("Overflow of _currentDeviceBuffer. Tell the other endpoint to behave!");
                }
                Interlocked.Add(ref _otherBufferCapacity, packet.WindowSizeIncrement);
                Interlocked.Add(ref _totalOtherCapacity, packet.WindowSizeIncrement);
                if(_autoResetWaitForBuffersize != null)
                _autoResetWaitForBuffersize.Set();
            }

            // RST and FIN both close the connection, but the payload of the same packet is still
            // queued afterwards, where Read can still reach it.
            if (packet.RstFlag == true)
            {
                Disconnect();
            }

            if (packet.FinFlag == true)
            {
                Disconnect();
            }

            lock (_inputBufferLock)
            {
                for (int i = 0; i < packet.PayloadLength; ++i)
                {
                    _inputBuffer.Enqueue(packet.Payload[i]);
                }
            }

            _totalPayloadBytesReceived += packet.PayloadLength;
        }

        /// <summary>
        /// The first pass expects the exact 7-byte sync reply. If the bytes do not match, _synced
        /// stays false and the same check runs on the next event. Any error while parsing packets
        /// closes the connection, and input queued before it can still be read.
        /// </summary>
        public void ReadSome()
        {
            if (!_synced)
            {
                try
                {
                    // Read may return fewer than 7 bytes, so it is repeated until all 7 are in.
                    Byte[] tempByteArray = new Byte[7];
                    for (int read = 0; read < 7; )
                        read += _serialPort.Read(tempByteArray, read, 7 - read);
                    // Compares the bytes to one fixed seven-byte reply. Whether or not they match,
                    // the seven bytes are used up and the loop below goes on to parse what
                    // follows.
                    if (tempByteArray[0] == SerialProtocolMarker && tempByteArray[1] == VersionByte && tempByteArray[2] == 0x81 && tempByteArray[3] == 0xAC && tempByteArray[4] == 0x00 && tempByteArray[5] == 0x2D && tempByteArray[6] == SerialProtocolMarker)
                    {
                        _synced = true;

                        if(_autoResetWaitForResponse != null)
                        _autoResetWaitForResponse.Set();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            try
            {
                // Reads frames while the port reports bytes. Each ReadPacket call waits without
                // timeout until its frame is complete, even if BytesToRead covered only part of
                // it.
                while (_serialPort.IsOpen && _serialPort.BytesToRead > 0)
                {
                    Packet packet = ReadPacket();
                    InterpretPacket(packet);

                    // A Read waiting on _autoResetWaitForInputData is woken only when bytes are
                    // queued.
                    bool dataAvailable = false;
                    lock (_inputBufferLock)
                    {
                        if (_inputBuffer.Count > 0)
                        {
                            dataAvailable = true;
                        }
                    }

                    if (dataAvailable == true)
                    {
                        if (_autoResetWaitForInputData != null)
                            _autoResetWaitForInputData.Set();
                    }
                }
            }
            catch (Exception)
            {
                // A broken frame ends the connection; input queued before it stays readable.
                Disconnect();
                return;
            }
        }

        /// <summary>
        /// Blocks until exactly count bytes are copied from _inputBuffer, waiting 500 ms at a time
        /// for ReadSome to queue more. It returns -1 if the port is closed and the queue can no
        /// longer complete the read, even if some bytes were already copied into buffer. Each batch
        /// taken adds to the credit owed to the peer.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("Count cannot be negative", "count");
            }
            if (offset < 0)
            {
                throw new ArgumentException("Offset cannot be negative", "offset");
            }
            // For example, with a 10-byte buffer and count 4, offsets 0 to 6 pass; offset 7 gives
            // 10 - 4 < 7 and throws.
            if ((buffer.Length - count) < offset)
            {
                throw new ArgumentException("Buffer is too short for given offset and count", "buffer");
            }

            int _bytesRead = 0;
            while (_bytesRead < count)
            {
                bool dataAvailable = false;
                lock (_inputBufferLock)
                {
                    dataAvailable = _inputBuffer.Count > 0;
                }
                if (!dataAvailable)
                {
                    _autoResetWaitForInputData.WaitOne(500);
                    if (!Connected)
                    {
                        return -1;
                    }
                    continue;
                }

                lock (_inputBufferLock)
                {
                    // With the port closed, the read fails unless the queued bytes alone can
                    // finish it, so data queued before the close can still be read.
                    if ((!Connected) && (_inputBuffer.Count + _bytesRead < count))
                    {
                        return -1;
                    }

                    // Takes whichever is smaller, the bytes still needed or the bytes queued. For
                    // example, needing 300 with 120 queued takes 120 and goes round the loop
                    // again.
                    int remainingBytesFromBuffer =
                        (count - _bytesRead) < (_inputBuffer.Count) ? (count - _bytesRead) : _inputBuffer.Count;
                    for (int i = 0; i < (remainingBytesFromBuffer); ++i)
                    {
                        buffer[offset + _bytesRead + i] = _inputBuffer.Dequeue();

                        // Progress is reported at every 1000th buffer position, but only when
                        // count*8 exceeds LinkSpeed*1000. For example, with LinkSpeed at 115 the
                        // threshold is 115000, so reads of 14376 bytes or more report progress.
                        if ((offset + _bytesRead + i) != 0 && ((offset + _bytesRead + i) % 1000 == 0))
                        {
                            if (((long)count * 8) > (LinkSpeed * 1000))
                            {
                                if (vsxDataProgress != null)
                                    vsxDataProgress((offset + _bytesRead + i), count);
                            }
                        }
                    }
                    _bytesRead += remainingBytesFromBuffer;
                    // Credit is returned for bytes taken off the queue, not for bytes received, so
                    // a slow reader slows the peer down.
                    Interlocked.Add(ref _capacityToBeAnnounced, remainingBytesFromBuffer);
                }

                // Checked after each batch, so a long read sends a WIN frame every time 256 or
                // more bytes are owed.
                if (MustSendWinFrame())
                {
                    SendWinFrame();
                }
            }

            if (_bytesRead != count)
            {
                throw new ApplicationException("Request to read " + count.ToString()
                    + " bytes, but " + _bytesRead.ToString() + " bytes were actually read!");
            }

            // Reports the total once more at the end, under the same size condition.
            if (((long)count * 8) > (LinkSpeed * 1000))
            {
                if (vsxDataProgress != null)
                        vsxDataProgress(_bytesRead, count);
            }

            return _bytesRead;
        }

        /// <summary>
        /// Converts with Latin-1, which maps every byte value to one character and back. Every
        /// exception is passed on to the transport layer.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                Write(Encoding.Latin1.GetString(buffer, offset, count));
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Connection parameters

        /// <summary>
        /// Shows only whether the port is open, and the port is already open while the handshake
        /// runs.
        /// </summary>
        public bool Connected
        {
            get { return _serialPort.IsOpen; }
        }

        /// <summary>
        /// Changing a setting reconnects: Disconnect, apply the value, Connect, all under a lock on
        /// the adapter so these four setters do not overlap. Connect can fail without an error,
        /// leaving the port closed.
        /// </summary>
        public int Baudrate
        {
            get { return _serialPort.BaudRate; }
            set
            {
                lock (this)
                {
                    Disconnect();
                    _serialPort.BaudRate = value;
                    Connect();
                }
            }
        }

        /// <summary>
        /// Uses the same reconnect sequence as Baudrate.
        /// </summary>
        public Parity Paritaet
        {
            get { return _serialPort.Parity; }
            set
            {
                lock (this)
                {
                    Disconnect();
                    _serialPort.Parity = value;
                    Connect();
                }
            }
        }

        /// <summary>
        /// Uses the same reconnect sequence as Baudrate.
        /// </summary>
        public int Datenbit
        {
            get { return _serialPort.DataBits; }
            set
            {
                lock (this)
                {
                    Disconnect();
                    _serialPort.DataBits = value;
                    Connect();
                }
            }
        }

        /// <summary>
        /// Uses the same reconnect sequence as Baudrate.
        /// </summary>
        public StopBits Stopbit
        {
            get { return _serialPort.StopBits; }
            set
            {
                lock (this)
                {
                    Disconnect();
                    _serialPort.StopBits = value;
                    Connect();
                }
            }
        }

        /// <summary>
        /// Counts raw bytes in the driver buffer, not decoded payload in _inputBuffer.
        /// </summary>
        public bool DataAvailable
        {
            get
            {
                return _serialPort.BytesToRead > 0;
            }
        }

        #endregion

        #region Write to port

        /// <summary>
        /// Bits of the header byte. They can be combined, but Packet accepts only the combinations
        /// listed in AreFlagsValid.
        /// </summary>
        [Flags]
        private enum Headertype : int
        {
            SYN = 0x08,
            FIN = 0x02,
            RST = 0x04,
            WIN = 0x01,
            None = 0x00
        }

        /// <summary>
        /// The header byte is escaped like data. Failure is reported only through the return value,
        /// which every caller here ignores.
        /// </summary>
        private bool WriteHeader(Headertype headerByte)
        {
            try
            {
                WriteByteArray(new byte[] { (byte)headerByte }, 0, 1);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The exchange takes the owed credit and zeroes it in one atomic step, so bytes that Read
        /// frees afterwards wait for the next WIN frame and are not counted twice.
        /// </summary>
        private void SendWinFrame()
        {
            lock (_writeLock)
            {
                int newCapacity = Interlocked.Exchange(ref _capacityToBeAnnounced, 0);
                WriteByteUnescaped(SerialProtocolMarker);
                WriteByte(VersionByte);
                WriteHeader(Headertype.WIN);
                WriteBufferDelta(newCapacity);
                WriteByteUnescaped(SerialProtocolMarker);
            }
        }

        /// <summary>
        /// Writes the id as two bytes, low byte first on any platform. An id outside 0..65535
        /// writes nothing and returns false.
        /// </summary>
        private bool WriteConnectionId(int connectionId)
        {
            try
            {
                if (connectionId < 0 || connectionId > 65535)
                {
                    return false;
                }
                Byte[] tempByteArray = BitConverter.GetBytes((UInt16)connectionId);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tempByteArray);
                }
                WriteByteArray(tempByteArray, 0, tempByteArray.Length);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Announces at most 65535, the UInt16 limit, so larger values are cut down. A negative
        /// delta throws inside the try, so the method just returns false.
        /// </summary>
        private bool WriteBufferDelta(int bufferDelta)
        {
            try
            {
                if (bufferDelta < 0)
                {
                    throw new ArgumentException("Negative buffer delta not allowed", "bufferDelta");
                }
                if (bufferDelta > 65535)
                {
                    bufferDelta = 65535;
                }
                _totalOwnCapacity += (UInt16)bufferDelta;
                Byte[] tempByteArray = BitConverter.GetBytes((UInt16)bufferDelta);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tempByteArray);
                }
                WriteByteArray(tempByteArray, 0, tempByteArray.Length);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Latin-1 gives one byte per character, which matches the credit that Write subtracts per
        /// chunk.
        /// </summary>
        private bool WriteData(string data)
        {
            WriteData_Counter = WriteData_Counter+1;
            try
            {
                Byte[] tempByteArray = Encoding.Latin1.GetBytes(data);
                if (!WriteByteArray(tempByteArray, 0, tempByteArray.Length))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used only for frame markers, which must reach the wire raw; WriteByte would escape them.
        /// </summary>
        private bool WriteByteUnescaped(byte data)
        {
            try
            {
                _serialPort.Write(new byte[] { data }, 0, 1);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private bool WriteByte(byte data)
        {
            try
            {
                WriteByteArray(new byte[] { data }, 0, 1);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Escapes each marker, escape or EOL byte as a two-byte pair. The work array is twice the
        /// input length, enough even if every byte needs escaping. For example, C0 41 FF goes out
        /// as DB DC 41 DB DE.
        /// </summary>
        private bool WriteByteArray(byte[] data, int offset, int count)
        {
            try
            {
                byte[] tempByteArray = new byte[data.Length * 2];
                int index = 0;
                for (int i = offset; i < count; ++i)
                {
                    if (data[i] == SerialProtocolMarker)
                    {
                        tempByteArray[index] = SerialProtocolEscape;
                        tempByteArray[index + 1] = SerialProtocolEscapedMarker;
                        index += 2;
                    }
                    else if (data[i] == SerialProtocolEscape)
                    {
                        tempByteArray[index] = SerialProtocolEscape;
                        tempByteArray[index + 1] = SerialProtocolEscapedEscape;
                        index += 2;
                    }
                    else if (data[i] == SerialProtocolEOL)
                    {
                        tempByteArray[index] = SerialProtocolEscape;
                        tempByteArray[index + 1] = SerialProtocolEscapedEOL;
                        index += 2;
                    }
                    else
                    {
                        tempByteArray[index] = data[i];
                        index += 1;
                    }
                }
                _serialPort.Write(tempByteArray, 0, index);
            }
            catch
            {
                return false;
            }
            return true;
        }

        #endregion



        /// <summary>
        /// Parses one decoded frame after its version byte: a header byte, a two-byte little-endian
        /// connection id if SYN is set, a two-byte little-endian window increment if WIN is set,
        /// then the rest as payload. For example, 09 34 12 00 02 gives id 0x1234, increment 512 and
        /// an empty payload.
        /// </summary>
        private class Packet
        {
            private Headertype flags;
            private int windowSizeIncrement;
            private int connectionId;
            private byte[] payload;

            /// <summary>
            /// Exactly seven header values are accepted, so mixes such as SYN|RST or RST|WIN make
            /// the constructor throw.
            /// </summary>
            private static bool AreFlagsValid(Headertype flags)
            {
                switch (flags)
                {
                    case Headertype.None:
                    case Headertype.WIN:
                    case Headertype.FIN:
                    case Headertype.FIN | Headertype.WIN:
                    case Headertype.RST:
                    case Headertype.SYN:
                    case Headertype.SYN | Headertype.WIN:
                        return true;
                }
                return false;
            }

            public Headertype Flags
            {
                get { return flags; }
            }

            public bool SynFlag
            {
                get
                {
                    return ((flags & Headertype.SYN) == Headertype.SYN);
                }
                set
                {
                    if (value == true)
                    {
                        flags = flags | Headertype.SYN;
                    }
                    else
                    {
                        flags = flags ^ Headertype.SYN;
                    }
                }
            }

            public bool WinFlag
            {
                get { return ((flags & Headertype.WIN) == Headertype.WIN); }
                set
                {
                    if (value == true)
                    {
                        flags = flags | Headertype.WIN;
                    }
                    else
                    {
                        flags = flags ^ Headertype.WIN;
                    }
                }
            }

            public bool RstFlag
            {
                get { return ((flags & Headertype.RST) == Headertype.RST); }
                set
                {
                    if (value == true)
                    {
                        flags = flags | Headertype.RST;
                    }
                    else
                    {
                        flags = flags ^ Headertype.RST;
                    }
                }
            }

            public bool FinFlag
            {
                get { return ((flags & Headertype.FIN) == Headertype.FIN); }
                set
                {
                    if (value == true)
                    {
                        flags = flags | Headertype.FIN;
                    }
                    else
                    {
                        flags = flags ^ Headertype.FIN;
                    }
                }
            }

            public int WindowSizeIncrement
            {
                get { return windowSizeIncrement; }
                set { windowSizeIncrement = value; }
            }

            public int PayloadLength
            {
                get { return payload.Length; }
            }

            public int ConnectionId
            {
                get { return connectionId; }
            }

            public byte[] Payload
            {
                get { return payload; }
            }

            public Packet(Queue<byte> raw)
            {
                if (raw.Count == 0)
                {
                    throw new ApplicationException("Cannot create Packet from zero-length buffer");
                }

                flags = (Headertype)raw.Dequeue();
                if (!AreFlagsValid(flags))
                {
                    throw new ApplicationException("Invalid header byte in Packet constructor: " + flags.ToString());
                }

                // When both flags are set, the connection id comes before the window increment.
                if (SynFlag == true)
                {
                    if (raw.Count < (2))
                    {
                        throw new ApplicationException("Header indicates SYN packet, but packet is too short to contain connection id");
                    }
                    Byte[] tempByteArray = new Byte[2];
                    tempByteArray[0] = raw.Dequeue();
                    tempByteArray[1] = raw.Dequeue();
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(tempByteArray);
                    }
                    connectionId = BitConverter.ToUInt16(tempByteArray, 0);
                }

                if (WinFlag == true)
                {
                    if (raw.Count < (2))
                    {
                        throw new ApplicationException("Header indicates WIN packet, but packet is too short to contain window size increment");
                    }
                    Byte[] tempByteArray = new Byte[2];
                    tempByteArray[0] = raw.Dequeue();
                    tempByteArray[1] = raw.Dequeue();
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(tempByteArray);
                    }
                    windowSizeIncrement = BitConverter.ToUInt16(tempByteArray, 0);
                }

                // Whatever follows the header fields becomes the payload; this may be zero bytes.
                payload = new byte[raw.Count];
                raw.CopyTo(payload, 0);
            }
        }
    }
}
