// Stand-in for the service's optimiser as the add-in calls it (OptimizeRequest, OptimizePollRequest,
// StopOptimizationRequest, OptimizeWebSocket). A job per request id: after the data file's
// optimize_seconds it succeeds when the uploaded zip is in the storage and holds the file at the
// relative path, and fails otherwise. pollRequest reports the job's status, cancelRequest cancels a
// running job, and the socket (a WebSocketSharp server on its own port, path /socket) pushes
// {"type":"response","status":...} to the clients that named the request id when the job ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AlmevoServer
{
    public static class Optimizer
    {
        class Job { public string Status = "Processing", Session; }

        static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        static readonly Dictionary<string, List<OptimizerSocket>> listeners = new Dictionary<string, List<OptimizerSocket>>();
        static string folder;

        /// <summary>folder: where the uploads are stored (storage/bucket/folder).</summary>
        internal static void Start(string uploadFolder, int socketPort)
        {
            folder = uploadFolder;
            var server = new WebSocketServer(IPAddress.Loopback, socketPort);
            server.AddWebSocketService<OptimizerSocket>("/socket");
            server.Start();
        }

        internal static object Optimize(Call c)
        {
            string zip = c["model_s3_zip"], path = c["relative_path"], id = c["request_id"];
            if (string.IsNullOrEmpty(zip) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(id))
                throw new ApiError(422, "model_s3_zip, relative_path and request_id are required.");
            var job = new Job { Session = c["session_id"] };
            lock (jobs)
            {
                if (jobs.ContainsKey(id)) throw new ApiError(409, "The request id is in use.");
                jobs[id] = job;
            }
            Task.Delay(TimeSpan.FromSeconds((double?)WebApi.Data["optimize_seconds"] ?? 0))
                .ContinueWith(_ => End(id, job, Holds(Path.Combine(folder, Path.GetFileName(zip)), path) ? "Success" : "Failure"));
            return new JObject { ["message"] = "Optimization started", ["request_id"] = id };
        }

        static bool Holds(string zip, string path)
        {
            if (!File.Exists(zip)) return false;
            try
            {
                using (var archive = ZipFile.OpenRead(zip))
                    return archive.Entries.Any(e => e.FullName.Replace('\\', '/').TrimStart('/') == path.Replace('\\', '/').TrimStart('/'));
            }
            catch (InvalidDataException) { return false; }
        }

        static void End(string id, Job job, string status)
        {
            List<OptimizerSocket> to;
            lock (jobs)
            {
                if (job.Status != "Processing") return;
                job.Status = status;
                to = listeners.TryGetValue(id, out var l) ? l.ToList() : new List<OptimizerSocket>();
            }
            Console.WriteLine("Optimisation " + id + ": " + status);
            to.ForEach(s => s.Respond(status));
        }

        static Job Find(Call c)
        {
            lock (jobs)
                return jobs.TryGetValue(c["request_id"] ?? "", out var job) ? job : throw new ApiError(404, "No such request.");
        }

        internal static object Poll(Call c)
        {
            var job = Find(c);
            if (job.Session != c["session_id"]) throw new ApiError(403, "The request belongs to another session.");
            return new JObject { ["Message"] = "Optimization " + job.Status.ToLowerInvariant(), ["status"] = job.Status };
        }

        internal static object Cancel(Call c)
        {
            var job = Find(c);
            lock (jobs)
                if (job.Status == "Processing") job.Status = "Cancelled";
            return new JObject { ["message"] = "Optimization " + job.Status.ToLowerInvariant(), ["status"] = job.Status };
        }

        /// <summary>A client names its request id ({"src":..,"request_id":..}); it hears the end of that job, at once if it has ended.</summary>
        public class OptimizerSocket : WebSocketBehavior
        {
            string id;

            protected override void OnMessage(MessageEventArgs e)
            {
                string status = null;
                lock (jobs)
                {
                    if (id != null) return;
                    id = (string)JObject.Parse(e.Data)["request_id"] ?? "";
                    if (!listeners.ContainsKey(id)) listeners[id] = new List<OptimizerSocket>();
                    listeners[id].Add(this);
                    if (jobs.TryGetValue(id, out var job)) status = job.Status;
                }
                if (status == "Success" || status == "Failure") Respond(status);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (jobs)
                    if (id != null) listeners[id].Remove(this);
            }

            internal void Respond(string status)
            {
                if (State == WebSocketState.Open) Send(JsonConvert.SerializeObject(new { type = "response", status, request_id = id }));
            }
        }
    }
}
