// Stand-in for Cypress's CyUSB library (CyUSB.dll), which no package registry serves.
// It holds only the members that IO_Interface_USB.cs and IO_Interface_LAN.cs use.
// USBDeviceList lists one FX3 device, the DeltaBoard; instead of USB its endpoints move
// their bytes over TCP to the board stand-in (stubs/DeltaBoard) on this machine:
// the control endpoints over one connection to port 24943, the data endpoints over one
// to port 24942, each opened at its first transfer and closed by Dispose.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyUSB
{
    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 0x01;
        public const byte TGT_DEVICE = 0x00;
        public const byte REQ_VENDOR = 0x40;
        public const int OverlapSignalAllocSize = 32;
    }

    public enum XMODE
    {
        DIRECT,
        BUFFERED
    }

    public enum FX3_FWDWNLOAD_MEDIA_TYPE
    {
        RAM
    }

    public enum FX3_FWDWNLOAD_ERROR_CODE
    {
        SUCCESS,
        FAILED
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OVERLAPPED
    {
        public IntPtr hEvent;
    }

    public struct ISO_PKT_INFO
    {
    }

    // Windows event objects, played by managed wait handles
    //
    public static class PInvoke
    {
        public static IntPtr CreateEvent(uint lpEventAttributes, uint bManualReset, uint bInitialState, uint lpName)
        {
            EventWaitHandle ev = new EventWaitHandle(bInitialState != 0, (bManualReset != 0) ? EventResetMode.ManualReset : EventResetMode.AutoReset);
            return GCHandle.ToIntPtr(GCHandle.Alloc(ev));
        }

        // 0: signalled, 0x102: timed out
        public static uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
        {
            return EventOf(hHandle).WaitOne((int)dwMilliseconds) ? 0u : 0x102u;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            GCHandle handle = GCHandle.FromIntPtr(hObject);
            ((EventWaitHandle)handle.Target).Dispose();
            handle.Free();
            return true;
        }

        internal static EventWaitHandle EventOf(IntPtr hHandle)
        {
            return (EventWaitHandle)GCHandle.FromIntPtr(hHandle).Target;
        }
    }

    // one TCP connection to the board stand-in, opened at its first transfer
    //
    internal class BoardLink
    {
        private readonly int port;
        private TcpClient client;

        internal BoardLink(int port)
        {
            this.port = port;
        }

        internal NetworkStream Stream
        {
            get
            {
                if (client == null)
                {
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                }
                return client.GetStream();
            }
        }

        // what has come, up to length bytes, within timeout ms
        internal int Read(byte[] buffer, int length, uint timeout)
        {
            NetworkStream stream = Stream;
            if (!stream.Socket.Poll((int)timeout * 1000, SelectMode.SelectRead))
                return 0;
            return stream.Read(buffer, 0, length);
        }

        internal void Close()
        {
            if (client != null)
                client.Close();
            client = null;
        }
    }

    public class CyUSBEndPoint
    {
        private readonly BoardLink link;
        private readonly bool bIn;

        internal CyUSBEndPoint(byte address, BoardLink link)
        {
            Address = address;
            bIn = (address & 0x80) != 0;
            this.link = link;
        }

        internal byte Address { get; }
        public uint TimeOut { get; set; } = 10000;
        public int MaxPktSize { get; } = 1024;
        public int XferSize { get; set; }
        public XMODE XferMode { get; } = XMODE.DIRECT;

        public bool XferData(ref byte[] buf, ref int len)
        {
            if (link == null)
                return false;
            try
            {
                if (bIn)
                {
                    len = link.Read(buf, Math.Min(len, buf.Length), TimeOut);
                    return len > 0;
                }
                link.Stream.Write(buf, 0, len);
                return true;
            }
            catch (Exception)
            {
                len = 0;
                return false;
            }
        }

        // an OUT transfer is written when it is begun, an IN transfer is read in FinishDataXfer;
        // either way the transfer's event is set at once
        public bool BeginDataXfer(ref byte[] singleXfer, ref byte[] buffer, ref int len, ref byte[] ov)
        {
            bool ok = true;
            try
            {
                NetworkStream stream = link.Stream;
                if (!bIn)
                    stream.Write(buffer, 0, len);
            }
            catch (Exception)
            {
                ok = false;
            }
            PInvoke.EventOf(MemoryMarshal.Read<OVERLAPPED>(ov).hEvent).Set();
            return ok;
        }

        public bool WaitForXfer(IntPtr ovlapEvent, uint tOut)
        {
            return PInvoke.WaitForSingleObject(ovlapEvent, tOut) == 0;
        }

        public bool FinishDataXfer(ref byte[] singleXfer, ref byte[] buffer, ref int len, ref byte[] ov)
        {
            if (!bIn)
                return true;
            len = buffer.Length;
            return XferData(ref buffer, ref len);
        }

        // every transfer ends in BeginDataXfer or FinishDataXfer: none is left to cancel
        public void Abort()
        {
        }
    }

    // endpoint 0 carries the FX3's own vendor requests, which have no board stand-in behind them
    //
    public class CyControlEndPoint : CyUSBEndPoint
    {
        internal CyControlEndPoint() : base(0x00, null)
        {
        }

        public byte Target { get; set; }
        public byte ReqType { get; set; }
        public ushort Value { get; set; }
        public ushort Index { get; set; }
        public byte Direction { get; set; }
        public byte ReqCode { get; set; }
    }

    public class USBDevice
    {
        public ushort VendorID { get; protected set; }
        public ushort ProductID { get; protected set; }
        public string Manufacturer { get; protected set; }
        public string Product { get; protected set; }
    }

    public class CyUSBDevice : USBDevice, IDisposable
    {
        private readonly BoardLink ctrlLink = new BoardLink(24943);
        private readonly BoardLink dataLink = new BoardLink(24942);
        private readonly CyUSBEndPoint[] endPoints;

        internal CyUSBDevice()
        {
            endPoints = new CyUSBEndPoint[]
            {
                new CyUSBEndPoint(0x02, ctrlLink), new CyUSBEndPoint(0x82, ctrlLink),
                new CyUSBEndPoint(0x04, dataLink), new CyUSBEndPoint(0x86, dataLink)
            };
        }

        public CyControlEndPoint ControlEndPt { get; } = new CyControlEndPoint();

        public CyUSBEndPoint EndPointOf(byte addr)
        {
            return Array.Find(endPoints, ep => ep.Address == addr);
        }

        public void Dispose()
        {
            ctrlLink.Close();
            dataLink.Close();
        }
    }

    public class CyFX3Device : CyUSBDevice
    {
        internal CyFX3Device()
        {
            VendorID = 0x04B4;
            ProductID = 0x00F3;
            Manufacturer = "TorroVia";
            Product = "DeltaBoard";
        }

        // no FX3 boot loader stands behind the stand-in to take a firmware image
        public FX3_FWDWNLOAD_ERROR_CODE DownloadFw(string fileName, FX3_FWDWNLOAD_MEDIA_TYPE enMediaType)
        {
            return FX3_FWDWNLOAD_ERROR_CODE.FAILED;
        }
    }

    public class USBDeviceList
    {
        private readonly USBDevice[] devices;

        public USBDeviceList(byte deviceMask)
        {
            devices = new USBDevice[] { new CyFX3Device() };
        }

        public int Count
        {
            get { return devices.Length; }
        }

        public USBDevice this[int index]
        {
            get { return devices[index]; }
        }
    }
}
