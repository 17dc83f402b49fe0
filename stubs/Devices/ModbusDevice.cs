/*
 * Stand-in for a Modbus TCP device on the network (a meter or controller): listens on 127.0.0.1 and
 * answers read coils (1), read discrete inputs (2), read holding registers (3), read input
 * registers (4), write coil (5), write register (6) and write registers (16) from its own tables of
 * size entries each, with exception 2 for an address outside a table and exception 1 for any other
 * function. Input register n starts at n and discrete input n is on where n is odd; tests may set
 * the public tables. It prints each write. Its protocol code is its own.
 *
 *   modbus <port> [size]   port 0 takes an ephemeral one; size defaults to 1000
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Stubs.Devices
{
    public class ModbusDevice : IDisposable
    {
        public readonly bool[] coils;
        public readonly bool[] discrete;
        public readonly ushort[] holding;
        public readonly ushort[] input;
        public int port;

        TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public ModbusDevice(int port, int size = 1000)
        {
            this.port = port;
            coils = new bool[size];
            discrete = new bool[size];
            holding = new ushort[size];
            input = new ushort[size];
            for (int n = 0; n < size; n++)
            {
                input[n] = (ushort)n;
                discrete[n] = n % 2 == 1;
            }
        }

        public static IDisposable Run(string[] args)
        {
            ModbusDevice device = new ModbusDevice(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 1000);
            device.Start();
            Console.WriteLine("modbus device with {0} of each on 127.0.0.1:{1}", device.holding.Length, device.port);
            return device;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (an ephemeral one when 0, then kept in port).
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener l = listener;
            new Thread(() => accept(l)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
            lock (clients)
                foreach (TcpClient c in clients)
                    c.Close();
        }

        void accept(TcpListener l)
        {
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    lock (clients)
                        clients.Add(c);
                    new Thread(() => serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        // One request at a time: the 7-byte MBAP header, then length - 1 PDU bytes.
        void serve(TcpClient c)
        {
            try
            {
                NetworkStream s = c.GetStream();
                byte[] head = new byte[7];
                while (true)
                {
                    s.ReadExactly(head, 0, 7);
                    byte[] pdu = new byte[((head[4] << 8) | head[5]) - 1];
                    s.ReadExactly(pdu, 0, pdu.Length);
                    byte[] reply;
                    lock (this)
                        reply = answer(pdu);
                    byte[] adu = new byte[7 + reply.Length];
                    Array.Copy(head, adu, 4);
                    adu[4] = (byte)((reply.Length + 1) >> 8);
                    adu[5] = (byte)(reply.Length + 1);
                    adu[6] = head[6];
                    Array.Copy(reply, 0, adu, 7, reply.Length);
                    s.Write(adu, 0, adu.Length);
                }
            }
            catch (Exception)
            {
                // The client closed or sent a broken frame.
            }
            c.Close();
        }

        byte[] answer(byte[] pdu)
        {
            byte f = pdu[0];
            if (f != 1 && f != 2 && f != 3 && f != 4 && f != 5 && f != 6 && f != 16)
                return new byte[] { (byte)(f | 0x80), 1 };
            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];
            switch (f)
            {
                case 1:
                case 2:
                    {
                        bool[] table = f == 1 ? coils : discrete;
                        if (address + value > table.Length)
                            return new byte[] { (byte)(f | 0x80), 2 };
                        byte[] r = new byte[2 + (value + 7) / 8];
                        r[0] = f;
                        r[1] = (byte)(r.Length - 2);
                        for (int n = 0; n < value; n++)
                            if (table[address + n])
                                r[2 + n / 8] |= (byte)(1 << (n % 8));
                        return r;
                    }
                case 3:
                case 4:
                    {
                        ushort[] table = f == 3 ? holding : input;
                        if (address + value > table.Length)
                            return new byte[] { (byte)(f | 0x80), 2 };
                        byte[] r = new byte[2 + value * 2];
                        r[0] = f;
                        r[1] = (byte)(value * 2);
                        for (int n = 0; n < value; n++)
                        {
                            r[2 + n * 2] = (byte)(table[address + n] >> 8);
                            r[3 + n * 2] = (byte)table[address + n];
                        }
                        return r;
                    }
                case 5:
                    if (address >= coils.Length)
                        return new byte[] { 0x85, 2 };
                    coils[address] = value == 0xFF00;
                    Console.WriteLine("modbus coil {0} = {1}", address, coils[address]);
                    return pdu;
                case 6:
                    if (address >= holding.Length)
                        return new byte[] { 0x86, 2 };
                    holding[address] = (ushort)value;
                    Console.WriteLine("modbus register {0} = {1}", address, value);
                    return pdu;
                default: // 16
                    if (address + value > holding.Length)
                        return new byte[] { 0x90, 2 };
                    for (int n = 0; n < value; n++)
                        holding[address + n] = (ushort)((pdu[6 + n * 2] << 8) | pdu[7 + n * 2]);
                    Console.WriteLine("modbus registers {0}..{1} = {2}", address, address + value - 1,
                        string.Join(",", holding[address..(address + value)]));
                    return new byte[] { 0x10, pdu[1], pdu[2], pdu[3], pdu[4] };
            }
        }
    }
}
