// Part of the stand-in for the BACnet library: BACnet/IP over UDP, and MS/TP data frames over a serial port.
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.IO.BACnet;

public interface IBacnetTransport : IDisposable
{
    /// <summary>An NPDU arrived from the address.</summary>
    event Action<byte[], BacnetAddress>? MessageReceived;
    BacnetMaxAdpu MaxAdpu { get; }
    void Start();
    /// <summary>Sends an NPDU to the address, or to the local broadcast when it is null.</summary>
    void Send(byte[] npdu, BacnetAddress? destination);
}

/// <summary>BACnet/IP: UDP on localEndpointIp:port; the local broadcast goes to that subnet's directed broadcast.</summary>
public sealed class BacnetIpUdpProtocolTransport(int port, bool useExclusivePort, bool dontFragment, int maxPayload, string localEndpointIp, BacnetMaxAdpu maxApdu) : IBacnetTransport
{
    private readonly UdpClient udp = new(AddressFamily.InterNetwork);
    private readonly CancellationTokenSource stop = new();
    private IPEndPoint? broadcast;
    public event Action<byte[], BacnetAddress>? MessageReceived;
    public BacnetMaxAdpu MaxAdpu => maxApdu;

    public void Start()
    {
        var local = IPAddress.Parse(localEndpointIp);
        var mask = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .FirstOrDefault(a => a.Address.Equals(local))?.IPv4Mask ?? IPAddress.Broadcast;
        broadcast = new(new IPAddress(local.GetAddressBytes().Zip(mask.GetAddressBytes(), (a, m) => (byte)(a | ~m)).ToArray()), port);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !useExclusivePort);
        udp.Client.Bind(new IPEndPoint(local, port));
        udp.EnableBroadcast = true;
        udp.DontFragment = dontFragment;
        _ = Task.Run(Receive);
    }

    public void Send(byte[] npdu, BacnetAddress? destination)
    {
        byte[] datagram = [0x81, (byte)(destination is null ? 0x0B : 0x0A), (byte)((npdu.Length + 4) >> 8), (byte)(npdu.Length + 4), .. npdu];
        if (datagram.Length > maxPayload) throw new IOException("Over the UDP payload of " + maxPayload + " octets.");
        udp.Send(datagram, datagram.Length, destination?.EndPoint ?? broadcast!);
    }

    private async Task Receive()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var received = await udp.ReceiveAsync(stop.Token);
                var datagram = received.Buffer;
                if (datagram.Length > 6 && datagram[0] == 0x81 && datagram[1] is 0x0A or 0x0B)
                    MessageReceived?.Invoke(datagram[4..], new BacnetAddress(BacnetAddressTypes.IP, received.RemoteEndPoint.ToString()));
            }
            catch { } // a socket error or a malformed message: the next datagram is read
        }
    }

    public void Dispose() { stop.Cancel(); udp.Dispose(); }
}

/// <summary>
/// A stand-in for an RS-485 MS/TP bus (Clause 9): BACnet-Data frames (types 5 and 6, both CRCs checked) over a
/// serial port; token passing and poll-for-master are not modelled, so maxMaster and maxInfoFrames are unused.
/// </summary>
public static class SerialTransport
{
    public static IBacnetTransport Mstp(string port, int baudRate, short sourceMac, byte maxMaster, byte maxInfoFrames) => new MstpTransport(new SerialPort(port, baudRate), (byte)sourceMac);

    private sealed class MstpTransport(SerialPort port, byte mac) : IBacnetTransport
    {
        public event Action<byte[], BacnetAddress>? MessageReceived;
        public BacnetMaxAdpu MaxAdpu => BacnetMaxAdpu.MAX_APDU480;
        public void Start() { port.Open(); new Thread(Receive) { IsBackground = true }.Start(); }

        public void Send(byte[] npdu, BacnetAddress? destination)
        {
            byte[] header = [(byte)((npdu[1] & 4) != 0 ? 5 : 6), destination?.adr?[0] ?? 255, mac, (byte)(npdu.Length >> 8), (byte)npdu.Length];
            var crc = ~Crc(npdu, 0xFFFF, 0x8408);
            byte[] frame = [0x55, 0xFF, .. header, (byte)~Crc(header, 0xFF, 0x81), .. npdu, (byte)crc, (byte)(crc >> 8)];
            lock (port) port.Write(frame, 0, frame.Length);
        }

        private void Receive()
        {
            try
            {
                for (int previous = 0, current; (current = port.BaseStream.ReadByte()) >= 0; previous = current)
                {
                    if (previous != 0x55 || current != 0xFF) continue;
                    var header = Read(6);
                    var length = header[3] << 8 | header[4];
                    // Over the octets and their sent CRC, each CRC leaves a fixed remainder; token and poll frames carry no data.
                    if (Crc(header, 0xFF, 0x81) != 0x55 || length == 0) continue;
                    var data = Read(length + 2);
                    if (Crc(data, 0xFFFF, 0x8408) != 0xF0B8 || header[0] is not (5 or 6) || header[1] != mac && header[1] != 255) continue;
                    try { MessageReceived?.Invoke(data[..^2], new BacnetAddress(BacnetAddressTypes.MSTP, 0, [header[2]])); }
                    catch { } // a malformed message is dropped
                }
            }
            catch { } // the port was closed
        }

        private byte[] Read(int count) { var bytes = new byte[count]; port.BaseStream.ReadExactly(bytes); return bytes; }

        /// <summary>The CRC as the line sends bits, least significant first: X^8+X^7+1 is 0x81, CRC-CCITT is 0x8408.</summary>
        private static int Crc(byte[] bytes, int preset, int polynomial)
        {
            var crc = preset;
            foreach (var octet in bytes)
            {
                crc ^= octet;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ polynomial : crc >> 1;
            }
            return crc;
        }

        public void Dispose() => port.Dispose();
    }
}
