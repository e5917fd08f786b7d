// Stand-in for the service's servers (Almevo): starts Server on 127.0.0.1 with the web API and the
// optimiser (WebApi, Optimizer) answering from the data file; the optimiser's socket is on SOCKET_PORT.
// Usage: AlmevoServer.exe PORT [STORAGE_FOLDER [DATA_FILE [SOCKET_PORT]]]
// (defaults: storage, almevo-data.json beside the program, PORT + 1)
using System;
using System.IO;
using System.Threading;

namespace AlmevoServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string storage = args.Length > 1 ? args[1] : "storage";
            string data = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "almevo-data.json");
            int socketPort = args.Length > 3 ? int.Parse(args[3]) : port + 1;
            Server.Start(port, storage);
            WebApi.Start(data, storage, socketPort);
            Console.WriteLine("AlmevoServer on http://127.0.0.1:" + port + "/, storage in " + System.IO.Path.GetFullPath(storage));
            Console.WriteLine("Web API from " + Path.GetFullPath(data) + ", optimiser socket on ws://127.0.0.1:" + socketPort + "/socket");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
