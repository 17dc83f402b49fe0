/*
 * Modbus TCP client over a SOLNOTECTcp link. Connect must succeed first. Each public read or write
 * builds a request PDU and calls Exchange, which wraps it in an MBAP frame with a new transaction
 * number, sends it, and waits on _responseEvent. Fragment receives link bytes, rebuilds whole
 * frames in _rx and hands the PDU whose transaction matches _expected to the waiting call. Only
 * one request is in flight at a time. Failures return null or false and leave the reason in
 * lastError, with any device exception code in lastException. The static helpers decode register
 * arrays into numbers and text.
 */
using System;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support;

public class SOLNOTECModbus : IDisposable
{
    public const int port = 502;

    /// <summary>
    /// Reply wait in milliseconds; Exchange never waits less than 100.
    /// </summary>
    private int _timeoutMs = 3000;
    private int _connectTimeout = 5;
    /// <summary>
    /// Minimum gap in milliseconds between the end of one exchange and the next send; 0 disables
    /// it.
    /// </summary>
    private int _gapMs;
    private string _lastError = string.Empty;
    private int _lastException;

    /// <summary>
    /// Serializes Exchange calls, and Dispose closes the event only under it, so a running exchange
    /// finishes first.
    /// </summary>
    private readonly object _awaitLock = new object();
    /// <summary>
    /// Guards _rx, _reply and _expected, which Exchange and the Fragment callback share.
    /// </summary>
    private readonly object _rxLock = new object();
    /// <summary>
    /// Guards swapping _link and setting _disposing.
    /// </summary>
    private readonly object _mutex = new object();
    private readonly AutoResetEvent _responseEvent = new AutoResetEvent(false);

    private SOLNOTECTcp _link;
    /// <summary>
    /// Received bytes not yet forming a complete frame.
    /// </summary>
    private byte[] _rx = new byte[0];
    private byte[] _reply;
    private int _transaction;
    /// <summary>
    /// Transaction number of the request being waited for; -1 means replies are dropped.
    /// </summary>
    private int _expected = -1;
    private volatile bool _disposing;
    private DateTime _lastUse = DateTime.MinValue;

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public int timeoutMs { get => _timeoutMs; set => _timeoutMs = value; }
    public int connectTimeout { get => _connectTimeout; set => _connectTimeout = value; }
    public int gapMs { get => _gapMs; set => _gapMs = value; }
    public string lastError => _lastError;
    private void SetLastError(string value) => _lastError = value;
    public int lastException => _lastException;
    private void SetLastException(int value) => _lastException = value;
    public bool isConnected => _link != null && _link.isConnected;

    /// <summary>
    /// Marks the object disposed, so Connect and Exchange refuse new work, then drops the link and
    /// closes the event once no exchange holds _awaitLock.
    /// </summary>
    public void Dispose()
    {
        onConsole?.Invoke("Dispose");
        lock (_mutex)
            _disposing = true;
        Disconnect();
        lock (_awaitLock)
        {
            try
            {
                _responseEvent.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Always drops any current link first, so a failed call leaves the object disconnected;
    /// returns false at once after Dispose.
    /// </summary>
    public bool Connect(string host, int devicePort = port)
    {
        onConsole?.Invoke($"Connect {host}:{devicePort}");
        Disconnect();

        lock (_mutex)
        {
            if (_disposing)
                return false;

            lock (_rxLock)
                _rx = new byte[0];

            SOLNOTECTcp link = new SOLNOTECTcp();
            link.autoReconnect = false;
            link.traceRx = false;
            link.connectTimeout = connectTimeout;
            link.onConsole = message => onConsole?.Invoke($"{host}:{devicePort} {message}");
            link.onException = (message, e) => onConsole?.Invoke($"{host}:{devicePort} {message}: {e.Message}");
            // Every received chunk goes to Fragment for reassembly.
            link.onRx = Fragment;
            link.onInvalidAddress = e => onConsole?.Invoke($"{host}:{devicePort} invalid address: {e.Message}");
            _link = link;
            SetLastError(string.Empty);

            if (link.Link(host, devicePort, true) && link.isConnected)
                return true;
        }

        if (lastError == string.Empty)
            SetLastError($"Unable to connect to {host}:{devicePort}");
        onConsole?.Invoke($"Link failed: {lastError}");
        Disconnect();
        return false;
    }

    /// <summary>
    /// Detaches _link under the lock and tears it down outside it, ignoring errors, then signals
    /// the event so a waiting Exchange wakes early and reports the dropped link instead of waiting
    /// out its timeout.
    /// </summary>
    public void Disconnect()
    {
        onConsole?.Invoke("Disconnect");
        SOLNOTECTcp link;
        lock (_mutex)
        {
            link = _link;
            _link = null;
        }
        if (link == null)
            return;
        try
        {
            link.UnLink();
        }
        catch
        {
        }
        try
        {
            link.Dispose();
        }
        catch
        {
        }
        try
        {
            _responseEvent.Set();
        }
        catch
        {
        }
    }

    // Function 0x03: read holding registers. Null on any error.
    public ushort[] ReadHolding(byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadHolding unit={unit} address={address} count={count}");
        return ReadRegisters(3, unit, address, count);
    }

    // Function 0x04: read input registers.
    public ushort[] ReadInput(byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadInput unit={unit} address={address} count={count}");
        return ReadRegisters(4, unit, address, count);
    }

    // Function 0x01: read coils.
    public bool[] ReadCoils(byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadCoils unit={unit} address={address} count={count}");
        return ReadBits(1, unit, address, count);
    }

    // Function 0x02: read discrete inputs.
    public bool[] ReadDiscrete(byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadDiscrete unit={unit} address={address} count={count}");
        return ReadBits(2, unit, address, count);
    }

    // Function 0x05: force a single coil.
    public bool WriteCoil(byte unit, int address, bool on)
    {
        onConsole?.Invoke($"WriteCoil unit={unit} address={address} on={on}");
        // Per the protocol, 0xFF00 turns the coil on and 0x0000 turns it off; any reply other than
        // an exception counts as success and its echo is not compared.
        byte[] pdu = new byte[] { 0x05, (byte)(address >> 8), (byte)address, (byte)(on ? 0xFF : 0x00), 0x00 };
        return Exchange(unit, pdu) != null;
    }

    // Function 0x06: preset a single holding register.
    public bool WriteSingle(byte unit, int address, ushort value)
    {
        onConsole?.Invoke($"WriteSingle unit={unit} address={address} value={value}");
        byte[] pdu = new byte[] { 0x06, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        return Exchange(unit, pdu) != null;
    }

    // Function 0x10: preset multiple holding registers.
    public bool WriteMultiple(byte unit, int address, ushort[] values)
    {
        onConsole?.Invoke($"WriteMultiple unit={unit} address={address} count={(values != null ? values.Length : 0)}");
        // 123 registers is the largest count accepted here; e.g. 3 values give a 12-byte PDU:
        // function, address, quantity, byte count 6, then six data bytes.
        if (values == null || values.Length < 1 || values.Length > 123)
        {
            SetLastError("Count out of range (1..123)");
            return false;
        }
        byte[] pdu = new byte[6 + values.Length * 2];
        pdu[0] = 0x10;
        pdu[1] = (byte)(address >> 8);
        pdu[2] = (byte)address;
        pdu[3] = (byte)(values.Length >> 8);
        pdu[4] = (byte)values.Length;
        pdu[5] = (byte)(values.Length * 2);
        for (int n = 0; n < values.Length; n++)
        {
            pdu[6 + n * 2] = (byte)(values[n] >> 8);
            pdu[7 + n * 2] = (byte)values[n];
        }
        return Exchange(unit, pdu) != null;
    }

    // Shared by functions 0x03/0x04.
    private ushort[] ReadRegisters(byte function, byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadRegisters function={function}");
        // Outside 1..125 the request is refused without sending.
        if (count < 1 || count > 125)
        {
            SetLastError("Count out of range (1..125)");
            return null;
        }
        byte[] pdu = new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
        byte[] data = Exchange(unit, pdu);
        if (data == null)
            return null;
        // The reply PDU is function, byte count, then 2 bytes per register; e.g. count 2 needs
        // byte count 4 and at least 6 bytes.
        if (data.Length < 2 || data[1] != count * 2 || data.Length < 2 + count * 2)
        {
            SetLastError($"Bad response ({(data.Length > 1 ? data[1] : 0)} bytes, expected {count})");
            onConsole?.Invoke($"Error: {lastError}");
            return null;
        }
        ushort[] values = new ushort[count];
        for (int n = 0; n < count; n++)
            values[n] = (ushort)((data[2 + n * 2] << 8) | data[3 + n * 2]);
        return values;
    }

    // Shared by functions 0x01/0x02 -- one bit per coil or discrete input.
    private bool[] ReadBits(byte function, byte unit, int address, int count)
    {
        onConsole?.Invoke($"ReadBits function={function}");
        if (count < 1 || count > 2000)
        {
            SetLastError("Count out of range (1..2000)");
            return null;
        }
        byte[] pdu = new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
        byte[] data = Exchange(unit, pdu);
        if (data == null)
            return null;
        // Bits are packed eight to a byte, e.g. count 10 needs (10+7)/8 = 2 bytes.
        int bytes = (count + 7) / 8;
        if (data.Length < 2 || data[1] != bytes || data.Length < 2 + bytes)
        {
            SetLastError($"Bad response ({(data.Length > 1 ? data[1] : 0)} bytes, expected {count})");
            onConsole?.Invoke($"Error: {lastError}");
            return null;
        }
        bool[] values = new bool[count];
        for (int n = 0; n < count; n++)
            values[n] = (data[2 + n / 8] & (1 << (n % 8))) != 0;
        return values;
    }

    // Send a PDU to the unit, wait for the matching response PDU. Null on any error.
    private byte[] Exchange(byte unit, byte[] pdu)
    {
        onConsole?.Invoke($"Exchange unit={unit} function={pdu[0]}");
        SOLNOTECTcp link;
        byte[] data = null;
        // Held for the whole exchange, so lastError, lastException and _lastUse belong to this
        // call when it returns.
        lock (_awaitLock)
        {
            SetLastError(string.Empty);
            SetLastException(0);
            link = _link;
            if (_disposing || link == null || !link.isConnected)
            {
                SetLastError("Not connected");
                return null;
            }
            // Wraps to 16 bits, e.g. 65536 becomes 0, matching the 2-byte field that Fragment
            // compares.
            int transaction = Interlocked.Increment(ref _transaction) & 0xFFFF;
            byte[] adu = new byte[7 + pdu.Length];
            adu[0] = (byte)(transaction >> 8);
            adu[1] = (byte)transaction;
            // The MBAP length counts the unit byte plus the PDU; bytes 2 and 3 stay zero as the
            // protocol field. E.g. a 5-byte read PDU gives length 6 and a 12-byte frame.
            adu[4] = (byte)((pdu.Length + 1) >> 8);
            adu[5] = (byte)(pdu.Length + 1);
            adu[6] = unit;
            Array.Copy(pdu, 0, adu, 7, pdu.Length);
            // E.g. gapMs 50 with the last exchange 20 ms ago sleeps 30 ms.
            int wait = gapMs - (int)(DateTime.UtcNow - _lastUse).TotalMilliseconds;
            if (wait > 0)
                Thread.Sleep(Math.Min(wait, gapMs));
            lock (_rxLock)
            {
                // Setting _expected before sending ensures a fast reply is not dropped as
                // unexpected by Fragment.
                _reply = null;
                _expected = transaction;
            }
            try
            {
                // Clears any earlier signal, such as one from a late reply, so only a signal after
                // this send ends the wait.
                _responseEvent.Reset();
                if (!link.TxSend(adu))
                {
                    SetLastError("Transmit failed");
                    onConsole?.Invoke($"Error: {lastError}");
                    return null;
                }
                // A Set from Disconnect also ends the wait with _reply still null.
                if (_responseEvent.WaitOne(Math.Max(100, timeoutMs)))
                {
                    lock (_rxLock)
                        data = _reply;
                }
            }
            catch (ObjectDisposedException)
            {
                SetLastError("Disposed");
            }
            lock (_rxLock)
            {
                // From here on Fragment drops late replies to this request; on failure partial
                // bytes are discarded so they cannot corrupt the next frame.
                _expected = -1;
                if (data == null)
                    _rx = new byte[0];
            }
            _lastUse = DateTime.UtcNow;
            // A changed _link means Disconnect ran during the wait.
            if (data == null && _link != link)
                SetLastError("Link dropped while waiting for response");
            if (data == null)
            {
                if (lastError == string.Empty)
                    SetLastError($"No response within {timeoutMs}ms");
                onConsole?.Invoke($"Error: {lastError}");
                return null;
            }
            // An exception reply has the function's high bit set and the exception code in the
            // next byte.
            if ((data[0] & 0x80) != 0)
            {
                SetLastException(data.Length > 1 ? data[1] : 0);
                SetLastError($"Modbus exception for function {pdu[0]}: {exceptionText(lastException)}");
                onConsole?.Invoke($"Error: {lastError}");
                return null;
            }
            if (data[0] != pdu[0])
            {
                SetLastError($"Function mismatch (got {data[0]}, expected {pdu[0]})");
                onConsole?.Invoke($"Error: {lastError}");
                return null;
            }
        }
        return data;
    }

    // Accumulate link data into complete ADUs and hand any matching ADU to a waiting request.
    private void Fragment(byte[] data)
    {
        onConsole?.Invoke($"Fragment size={(data != null ? data.Length : 0)}");
        if (data == null || data.Length == 0)
            return;
        lock (_rxLock)
        {
            byte[] acc = new byte[_rx.Length + data.Length];
            Array.Copy(_rx, acc, _rx.Length);
            Array.Copy(data, 0, acc, _rx.Length, data.Length);
            _rx = acc;
            while (_rx.Length >= 7)
            {
                int length = (_rx[4] << 8) | _rx[5];
                // Any length outside 2..254 is taken as lost framing, and the whole buffer is
                // dropped.
                if (length < 2 || length > 254)
                {
                    onConsole?.Invoke($"Invalid length {length}, resyncing");
                    _rx = new byte[0];
                    return;
                }
                // A frame is 6 header bytes plus length; a partial frame waits for more data.
                if (_rx.Length < 6 + length)
                    return;
                int transaction = (_rx[0] << 8) | _rx[1];
                // The PDU follows the unit byte, e.g. length 7 gives a 6-byte PDU from offset 7
                // and a 13-byte frame.
                byte[] pdu = new byte[length - 1];
                Array.Copy(_rx, 7, pdu, 0, pdu.Length);
                byte[] rest = new byte[_rx.Length - 6 - length];
                Array.Copy(_rx, 6 + length, rest, 0, rest.Length);
                _rx = rest;
                // Replies for other transactions, such as late ones after a timeout, are logged
                // and dropped.
                if (transaction == _expected)
                {
                    _reply = pdu;
                    try
                    {
                        _responseEvent.Set();
                    }
                    catch
                    {
                    }
                }
                else
                    onConsole?.Invoke($"Ignoring response transaction={transaction}");
            }
        }
    }

    /// <summary>
    /// Names the standard Modbus exception codes; any other code, including 7 to 9, is shown by
    /// number.
    /// </summary>
    public static string exceptionText(int code)
    {
        switch (code)
        {
            case 1:
                return "Illegal function";
            case 2:
                return "Illegal data address";
            case 3:
                return "Illegal data value";
            case 4:
                return "Slave device failure";
            case 5:
                return "Acknowledge";
            case 6:
                return "Slave device busy";
            case 10:
                return "Gateway path unavailable";
            case 11:
                return "Gateway target device failed to respond";
            default:
                return $"Exception {code}";
        }
    }

    /// <summary>
    /// Reinterprets the bits, so 0xFFFF gives -1.
    /// </summary>
    public static short int16(ushort[] r, int i)
    {
        return (short)r[i];
    }

    /// <summary>
    /// By default the first register is the high word: 0x0001, 0x0002 give 0x00010002, or
    /// 0x00020001 with lowWordFirst.
    /// </summary>
    public static uint uint32(ushort[] r, int i, bool lowWordFirst = false)
    {
        return lowWordFirst ? (uint)((r[i + 1] << 16) | r[i]) : (uint)((r[i] << 16) | r[i + 1]);
    }

    /// <summary>
    /// Same bits as uint32, read as signed.
    /// </summary>
    public static int int32(ushort[] r, int i, bool lowWordFirst = false)
    {
        return (int)uint32(r, i, lowWordFirst);
    }

    /// <summary>
    /// Reads four registers; lowWordFirst takes r[i+3] as the most significant word.
    /// </summary>
    public static ulong uint64(ushort[] r, int i, bool lowWordFirst = false)
    {
        ulong value = 0;
        for (int n = 0; n < 4; n++)
            value = (value << 16) | r[lowWordFirst ? i + 3 - n : i + n];
        return value;
    }

    /// <summary>
    /// Reinterprets the 32 bits as an IEEE float, e.g. 0x3F80, 0x0000 give 1.0; GetBytes and
    /// ToSingle use the same byte order, so the order cancels out.
    /// </summary>
    public static float float32(ushort[] r, int i, bool lowWordFirst = false)
    {
        return BitConverter.ToSingle(BitConverter.GetBytes(uint32(r, i, lowWordFirst)), 0);
    }

    // 2 ASCII bytes per register, high byte first; stop at the first zero byte.
    public static string text(ushort[] r, int i, int registers)
    {
        // E.g. 0x4142, 0x4300 give "ABC", stopping at the zero low byte; surrounding whitespace is
        // trimmed and reading stops at the array's end.
        StringBuilder sb = new StringBuilder();
        for (int n = i; n < i + registers && n < r.Length; n++)
        {
            char h = (char)(r[n] >> 8);
            char l = (char)(r[n] & 0xFF);
            if (h == 0)
                break;
            sb.Append(h);
            if (l == 0)
                break;
            sb.Append(l);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Applies a base-10 scale factor, e.g. 1234 with sf -2 gives 12.34.
    /// </summary>
    public static double scaled(double value, short sf)
    {
        return value * Math.Pow(10, sf);
    }
}
