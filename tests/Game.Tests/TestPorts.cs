/*
 * Binding to port 0 on loopback makes the OS assign a port, which is read and then released.
 */
using System.Net;
using System.Net.Sockets;

static class TestPorts
{
    public static int Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
