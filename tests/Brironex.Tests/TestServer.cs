using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Brironex.Tests
{
    // Starts the stand-in AlmevoServer once for the whole test run on a free port, with its storage in a
    // temp folder, and points the S3 client and the add-in's web calls at it. The client in
    // AlmevoUploadManager is static and reads AWS_ENDPOINT_URL_S3 when made, WebConfig reads
    // ALMEVO_BASE_URL and ALMEVO_SOCKET_URL once: call TestServer.Ensure() before either is first used.
    static class TestServer
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "almevo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Storage = Path.Combine(Root, "storage");
        public static readonly int Port;

        static TestServer()
        {
            Port = FreePort();
            AlmevoServer.Server.Start(Port, Storage);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + Port);
            // The web API and optimiser from the shipped data file; the add-in's WebConfig reads these once.
            int socketPort = FreePort();
            AlmevoServer.WebApi.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "almevo-data.json"), Storage, socketPort);
            Environment.SetEnvironmentVariable("ALMEVO_BASE_URL", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("ALMEVO_SOCKET_URL", "ws://127.0.0.1:" + socketPort + "/socket");
            EventHandler clean = (s, e) => { try { Directory.Delete(Root, true); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += clean;
            AppDomain.CurrentDomain.DomainUnload += clean; // xunit runs the tests in their own AppDomain
        }

        public static void Ensure() { }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A new local file of random bytes under the test folder.
        public static string NewFile(int size)
        {
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".zip");
            var data = new byte[size];
            new Random().NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
