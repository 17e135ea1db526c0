/*
 * Test helper that starts the stub API server on a free loopback port and re-initializes the core
 * library's secure settings to point at it, with a fresh temporary settings file. It then limits
 * the API client's allowed hosts to that server alone. Tests call Start for a live server, or call
 * UseSettings and FreePort on their own to aim at a port where nothing listens.
 */
using ApiServer;
using Eonevpn.Core.API;
using Eonevpn.Core.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Cynerio.Tests
{
    /// <summary>
    /// Starts the stub API on a free loopback port and points the core library at it, with a new settings file.
    /// </summary>
    internal static class TestApi
    {
        public static string DataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

        public static StubApiServer Start(string dataFile = null)
        {
            // A null argument falls back to the data.json that sits beside the test binaries.
            var server = new StubApiServer(dataFile ?? DataFile, FreePort());
            server.Start();
            UseSettings(server.BaseUrl);
            ApiClientOptions.AllowedHosts = new HashSet<string> { server.BaseUrl };
            return server;
        }

        public static void UseSettings(string admUrl = "http://127.0.0.1:1")
        {
            SecureSettings.Initialize(new SecureOptions
            {
                BrandName = "CynerioTest",
                HomeURL = "http://127.0.0.1",
                AdmURL = admUrl,
                Entropy = Encoding.UTF8.GetBytes("test-entropy"),
                Scope = DataProtectionScope.CurrentUser,
                DefaultConnectSelected = "사용 안함",
                DefaultDisConnectSelected = "사용 안함",
                AppVersion = "1.0.0.0"
            });
            // A GUID-named file in the temp folder gives each call its own settings file, so one
            // test's saved settings never reach another.
            SecureSettings.FilePath = Path.Combine(Path.GetTempPath(), $"cynerio-{Guid.NewGuid():N}.dat");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port, and the listener is
            // stopped at once so the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
