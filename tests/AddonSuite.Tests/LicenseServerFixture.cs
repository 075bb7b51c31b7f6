/*
 * Starts one RefusingLicenseListener on a loopback port for a whole test class through xUnit's
 * IClassFixture, builds URLs on that port, and stops the listener once the class is done. FreePort
 * binds to port 0 so the system chooses an unused port, then releases it; tests also use it as an
 * address where nothing listens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LicenseServer;

namespace AddonSuite.Tests
{
    // Starts the licensing-service stand-in on a free loopback port for the tests that call it.
    public sealed class LicenseServerFixture : IDisposable
    {
        private readonly RefusingLicenseListener server;

        public LicenseServerFixture()
        {
            Port = FreePort();
            server = new RefusingLicenseListener(Port);
            server.Start();
        }

        public int Port { get; }

        public string Url(string path) => "http://127.0.0.1:" + Port + path;

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => server.Stop();
    }
}
