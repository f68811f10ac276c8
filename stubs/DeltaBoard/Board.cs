// Stand-in for the DeltaBoard, the FPGA board that brBase and brPerf drive; it is a device
// and is not rebuilt: this program only plays it on 127.0.0.1 so that the libraries' code runs.
// Port 24943 takes request frames (any number on one connection) and answers each from the
// state below; port 24942 carries the data stream: a connection that sends within 200 ms is an
// upload, read to its end and counted, any other gets the download 0, 1, ... 255, 0, ...
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeltaBoard
{
    public class Board
    {
        private const int tcp_port_para = 24943;
        private const int tcp_port_stream = 24942;

        private TcpListener para, stream;
        private readonly object gate = new object();

        // board state
        private readonly Dictionary<uint, byte> flash = new Dictionary<uint, byte>();   // id 0, unwritten bytes read 0xFF
        private readonly Dictionary<byte, byte[]> bitfiles = new Dictionary<byte, byte[]>();   // one slot per id
        private byte debugIOs, uartRoute, testGenSpeed;
        private uint uploadBytes, uploadErrors;
        private bool counterFound;
        private int streamsOpen;   // accepted stream connections not yet known as downloads or read to their end

        public static void Main(string[] args)
        {
            new Board().Start();
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " DeltaBoard stand-in on 127.0.0.1, ports " + tcp_port_para + " and " + tcp_port_stream);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            para = new TcpListener(IPAddress.Loopback, tcp_port_para);
            stream = new TcpListener(IPAddress.Loopback, tcp_port_stream);
            para.Start();
            stream.Start();
            new Thread(AcceptRequests) { IsBackground = true }.Start();
            new Thread(AcceptStreams) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            para.Stop();
            stream.Stop();
        }

        private void AcceptRequests()
        {
            try
            {
                while (true)
                {
                    TcpClient client = para.AcceptTcpClient();
                    new Thread(() => Requests(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void AcceptStreams()
        {
            try
            {
                while (true)
                {
                    if (!stream.Pending())
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    TcpClient client;
                    lock (gate)
                    {
                        client = stream.AcceptTcpClient();
                        streamsOpen++;
                    }
                    new Thread(() => Stream(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private static bool ReadFull(NetworkStream ns, byte[] buffer)
        {
            int count = 0, n;
            while (count < buffer.Length && (n = ns.Read(buffer, count, buffer.Length - count)) > 0)
                count += n;
            return count == buffer.Length;
        }

        private void Requests(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream ns = client.GetStream();
                    byte[] header = new byte[11];
                    while (ReadFull(ns, header))
                    {
                        byte[] payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(6))];
                        if (!ReadFull(ns, payload))
                            break;
                        Console.WriteLine(DateTime.Now.ToLongTimeString() + " Request - target " + header[2] + ", command 0x" + header[5].ToString("X2") + ", " + payload.Length + " bytes");

                        if (header[5] == 0xFE)
                            WaitForUploads();
                        byte[] answer;
                        lock (gate)
                        {
                            answer = Answer(header[2], header[5], payload);
                        }

                        byte[] reply = new byte[11 + answer.Length];
                        reply[0] = 0xAB;
                        reply[1] = header[3];
                        reply[2] = header[4];
                        reply[3] = header[1];
                        reply[4] = header[2];
                        reply[5] = header[5];
                        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(6), answer.Length);
                        reply[10] = 0xBA;
                        answer.CopyTo(reply, 11);
                        ns.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception)
                {
                    // the peer went away
                }
            }
        }

        // the reply payload; most end in a status byte, 0 = ok
        private byte[] Answer(byte target, byte command, byte[] p)
        {
            switch (command)
            {
                case 0xFF:
                    return new byte[0];
                case 0xFE:
                    byte[] values = new byte[16];
                    BinaryPrimitives.WriteUInt32BigEndian(values.AsSpan(4), uploadBytes);
                    BinaryPrimitives.WriteUInt32BigEndian(values.AsSpan(8), uploadErrors);
                    values[14] = (byte)(counterFound ? 1 : 0);
                    return values;
                case 0xFD:
                    uploadBytes = 0;
                    uploadErrors = 0;
                    counterFound = false;
                    return new byte[] { 0 };
            }

            if (target == 2)
            {
                switch (command)
                {
                    case 0xFC:
                        return ReadFlash(p[0], BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(1)), BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(5)));
                    case 0xFB:
                        WriteFlash(p[0], BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(1)), p.AsSpan(5).ToArray());
                        return new byte[] { 0 };
                    case 0x01:
                        return new byte[] { p[0], (byte)(bitfiles.ContainsKey(p[0]) ? 0 : 1) };
                    case 0x02:
                        return new byte[] { p[0], 0 };
                    case 0x03:
                        debugIOs = p[0];
                        return new byte[] { debugIOs, 0 };
                    case 0x04:
                        uartRoute = p[0];
                        return new byte[] { uartRoute, 0 };
                }
            }
            if (target == 3 && command == 0x01)
                return new byte[] { 0 };
            if (target == 4 && command == 0x01)
            {
                testGenSpeed = p[0];
                return new byte[] { testGenSpeed, 0 };
            }

            byte[] echo = new byte[p.Length + 1];
            p.CopyTo(echo, 0);
            return echo;
        }

        // id 0: one flat address space; any other id: its bitfile slot, read whole with length 0
        private byte[] ReadFlash(byte id, uint offset, int length)
        {
            if (id != 0)
            {
                byte[] slot = bitfiles.GetValueOrDefault(id, new byte[0]);
                if (length == 0)
                    length = slot.Length;
                byte[] part = new byte[length + 1];
                Array.Copy(slot, offset, part, 0, length);
                return part;
            }

            byte[] data = new byte[length + 1];
            for (int i = 0; i < length; i++)
                data[i] = flash.GetValueOrDefault((uint)(offset + i), (byte)0xFF);
            return data;
        }

        private void WriteFlash(byte id, uint offset, byte[] data)
        {
            if (id != 0)
            {
                bitfiles[id] = data;
                return;
            }

            for (int i = 0; i < data.Length; i++)
                flash[(uint)(offset + i)] = data[i];
        }

        // debug info counts an upload only once it has been read to its end
        private void WaitForUploads()
        {
            while (true)
            {
                lock (gate)
                {
                    if (streamsOpen == 0 && !stream.Pending())
                        return;
                }
                Thread.Sleep(5);
            }
        }

        private void Stream(TcpClient client)
        {
            bool upload = false;
            try
            {
                NetworkStream ns = client.GetStream();
                upload = client.Client.Poll(200000, SelectMode.SelectRead);
                if (upload)
                {
                    Upload(ns);
                }
                else
                {
                    EndStream();
                    Download(ns);
                }
            }
            catch (Exception)
            {
                // the PC closed the stream
            }
            finally
            {
                client.Close();
                if (upload)
                    EndStream();
            }
        }

        private void EndStream()
        {
            lock (gate)
            {
                streamsOpen--;
            }
        }

        // the first byte starts a counter that goes up by 1 with each byte; a later byte that differs counts one error
        private void Upload(NetworkStream ns)
        {
            byte[] buffer = new byte[65536];
            uint bytes = 0, errors = 0;
            bool found = false;
            byte counter = 0;
            int n;
            while ((n = ns.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    if (bytes + i == 0)
                        counter = buffer[i];
                    else if (buffer[i] != ++counter)
                        errors++;
                    else
                        found = true;
                }
                bytes += (uint)n;
            }
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stream - upload of " + bytes + " bytes, " + errors + " errors");

            lock (gate)
            {
                uploadBytes += bytes;
                uploadErrors += errors;
                counterFound |= found;
            }
        }

        private static void Download(NetworkStream ns)
        {
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stream - download");
            byte[] buffer = new byte[4096];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = (byte)i;
            while (true)
                ns.Write(buffer, 0, buffer.Length);
        }
    }
}
