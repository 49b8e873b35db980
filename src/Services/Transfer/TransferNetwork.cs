using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelteRix.Prototype.Services.Transfer;

/// <summary>Port and address helpers for the phone transfer server: a free port, the PC's LAN address, and the same-subnet rule.</summary>
public static class TransferNetwork
{
    private static readonly IPAddress DefaultMask = IPAddress.Parse("255.255.255.0");

    /// <summary>The first port from startPort up that can be bound, trying 100 ports.</summary>
    public static int FindAvailablePort(int startPort)
    {
        for (int port = startPort; port < startPort + 100 && port <= IPEndPoint.MaxPort; port++)
        {
            var probe = new TcpListener(IPAddress.Any, port);
            try
            {
                probe.Start();
                return port;
            }
            catch (SocketException) { }
            finally { probe.Stop(); }
        }
        throw new InvalidOperationException($"端口 {startPort}-{startPort + 99} 都被占用了");
    }

    /// <summary>
    /// The private IPv4 address (10.x, 172.16-31.x, 192.168.x, as home and office Wi-Fi hand out)
    /// and mask of the first working network card, cards with a gateway first, or 127.0.0.1 when
    /// the PC has none.
    /// </summary>
    public static (string Ip, IPAddress Mask) GetLanAddress()
    {
        var cards = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetIPProperties())
            .OrderByDescending(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
        foreach (var props in cards)
        {
            var ua = props.UnicastAddresses.FirstOrDefault(a => IsPrivate(a.Address));
            if (ua == null) continue;
            var mask = ua.IPv4Mask;
            return (ua.Address.ToString(), mask == null || mask.Equals(IPAddress.Any) ? DefaultMask : mask);
        }
        return ("127.0.0.1", IPAddress.Parse("255.0.0.0"));
    }

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>
    /// True when remote sits in the server's subnet under mask (a missing mask counts as /24). The
    /// PC itself (loopback) always passes.
    /// </summary>
    public static bool IsInSameSubnet(IPAddress remote, IPAddress server, IPAddress? mask)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (IPAddress.IsLoopback(remote)) return true;
        if (remote.AddressFamily != AddressFamily.InterNetwork || server.AddressFamily != AddressFamily.InterNetwork) return false;

        byte[] r = remote.GetAddressBytes(), s = server.GetAddressBytes(), m = (mask ?? DefaultMask).GetAddressBytes();
        for (int i = 0; i < 4; i++)
            if ((r[i] & m[i]) != (s[i] & m[i])) return false;
        return true;
    }
}
