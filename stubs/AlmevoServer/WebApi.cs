// Stand-in for the service's web API (Almevo) as the add-in's requests call it: the CSRF token with the
// session cookies, sign-in by email and password or by a Google code, the user's organisations, the
// upload check, the plugin versions, Slack reports and model records; the optimiser's routes are in
// Optimizer. It answers from the data file (users, organisations with projects and models, versions,
// Google codes) and from what earlier calls did (sessions, API tokens, models added), kept in memory.
// Every route wants the API key header; a sign-in also wants the session cookie and its CSRF token.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlmevoServer
{
    public class ApiError : Exception
    {
        public readonly int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>One request: the path's groups, and its parameters from the query and the form body.</summary>
    public class Call
    {
        public readonly HttpListenerContext Ctx;
        public readonly Match Match;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Call(HttpListenerContext ctx, Match match)
        {
            Ctx = ctx; Match = match;
            string form = ctx.Request.HasEntityBody ? new StreamReader(ctx.Request.InputStream).ReadToEnd() : "";
            foreach (var pair in (ctx.Request.Url.Query.TrimStart('?') + "&" + form).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                values[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
        }

        public string this[string name] => values.TryGetValue(name, out var v) ? v : null;
        public long Id(int group) => long.Parse(Match.Groups[group].Value);
    }

    public static class WebApi
    {
        internal static JObject Data;
        static readonly object sync = new object();
        static readonly Dictionary<string, string> csrf = new Dictionary<string, string>();   // session -> token
        static readonly Dictionary<string, JToken> tokens = new Dictionary<string, JToken>(); // API token -> user
        static readonly List<(string Verb, Regex Path, Func<Call, object> Run)> routes = new List<(string, Regex, Func<Call, object>)>();

        /// <summary>Loads the data file and adds the web API and the optimiser (socket on socketPort) to the server.</summary>
        public static void Start(string dataFile, string storageFolder, int socketPort)
        {
            Data = JObject.Parse(File.ReadAllText(dataFile));
            Optimizer.Start(Path.Combine(Path.GetFullPath(storageFolder), (string)Data["storage"]["bucket"], (string)Data["storage"]["folder"]), socketPort);
            Add("GET", "/csrf", Csrf);
            Add("POST", "/api/v1/user/plugin_signin", c => SignIn(c, User(c["email"]), u => (string)u["password"] == c["password"]));
            // Any non-empty code_verifier and redirection_uri are accepted here, and the code is
            // looked up in the data file with no Google token exchange, whereas Google checks the
            // verifier against the code's PKCE challenge.
            Add("POST", "/api/v1/user/g_plugin_signin", c => SignIn(c, User((string)Data["google_codes"]?[c["auth_code"] ?? ""]),
                u => !string.IsNullOrEmpty(c["code_verifier"]) && !string.IsNullOrEmpty(c["redirection_uri"])));
            Add("GET", "/api/v1/user/org_projects", c => new JObject { ["message"] = "Organisations", ["org_data"] = OrgData(Caller(c)) });
            Add("GET", @"/api/v1/org/(\d+)/project/(\d+)/model_upload_available", CanUpload);
            Add("POST", @"/api/v1/org/(\d+)/project/(\d+)/model", CreateModel);
            Add("GET", "/api/v1/sentio/sentioVersions", c => Data["versions"]);
            Add("POST", "/api/v1/sentioEvent/report_slack", Slack);
            Add("POST", "/optimize", Optimizer.Optimize);
            Add("GET", "/pollRequest", Optimizer.Poll);
            Add("GET", "/cancelRequest", Optimizer.Cancel);
            Server.Routes.Add(Handle);
        }

        static void Add(string verb, string path, Func<Call, object> run) => routes.Add((verb, new Regex("^" + path + "/?$"), run));

        static bool Handle(HttpListenerContext ctx)
        {
            var found = routes.Select(r => (r.Verb, r.Run, Match: r.Path.Match(ctx.Request.Url.AbsolutePath))).Where(r => r.Match.Success).ToList();
            if (found.Count == 0) return false;
            var route = found.FirstOrDefault(r => r.Verb == ctx.Request.HttpMethod);
            object body;
            int status = 200;
            try
            {
                if (route.Run == null) throw new ApiError(405, "Method not allowed");
                if (ctx.Request.Headers["x-api-key"] != (string)Data["api_key"]) throw new ApiError(401, "Invalid API key");
                var call = new Call(ctx, route.Match);
                lock (sync) body = route.Run(call);
            }
            catch (ApiError e)
            {
                status = e.Status;
                body = new JObject { ["message"] = e.Message };
            }
            if (body is string text) Server.Reply(ctx, status, text, "text/html; charset=UTF-8");
            else Server.Reply(ctx, status, JsonConvert.SerializeObject(body), "application/json");
            return true;
        }

        static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>A new session: its id and CSRF token go out as cookies, the token also as the body.</summary>
        static object Csrf(Call c)
        {
            string session = NewId(), token = NewId();
            csrf[session] = token;
            c.Ctx.Response.AppendHeader("Set-Cookie", "laravel_session=" + session + "; path=/; httponly");
            c.Ctx.Response.AppendHeader("Set-Cookie", "XSRF-TOKEN=" + token + "; path=/");
            return token;
        }

        static JToken User(string email) =>
            Data["users"].FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));

        static object SignIn(Call c, JToken user, Func<JToken, bool> accepted)
        {
            string session = c.Ctx.Request.Cookies["laravel_session"]?.Value ?? "";
            if (!csrf.TryGetValue(session, out var token) || token != c.Ctx.Request.Headers["X-CSRF-TOKEN"])
                throw new ApiError(419, "CSRF token mismatch.");
            if (user == null || !accepted(user)) throw new ApiError(401, "Invalid email or password");
            string key = NewId();
            tokens[key] = user;
            return new JObject
            {
                ["message"] = "Signed in", ["auth_key"] = key, ["user_id"] = user["id"], ["name"] = user["name"],
                ["email"] = user["email"], ["image"] = user["image"], ["is_active"] = user["active"],
                ["verified"] = (bool)user["verified"] ? 1 : 0, ["org_id"] = user["orgs"].FirstOrDefault()?["id"] ?? 0,
                ["plan_name"] = user["plan"]
            };
        }

        static JToken Caller(Call c) =>
            tokens.TryGetValue(c["api_token"] ?? "", out var user) ? user : throw new ApiError(401, "Unauthenticated.");

        static JToken Org(JToken id) => Data["orgs"].First(o => (long)o["id"] == (long)id);

        static JArray OrgData(JToken user) => new JArray(user["orgs"].Select(m =>
        {
            var org = Org(m["id"]);
            return new JObject
            {
                ["org_id"] = org["id"], ["org_name"] = org["name"], ["creator"] = org["creator"], ["role"] = m["role"],
                ["org_access_code"] = org["access_code"],
                ["projects"] = new JArray(org["projects"].Select(p => new JObject
                {
                    ["project_id"] = p["id"], ["name"] = p["name"], ["description"] = p["description"], ["models_data"] = p["models"]
                }))
            };
        }));

        /// <summary>The organisation and project the path names; the caller must belong to the organisation.</summary>
        static (JToken Org, JToken Project) Project(Call c, JToken user)
        {
            if (!user["orgs"].Any(m => (long)m["id"] == c.Id(1))) throw new ApiError(403, "Not a member of the organisation");
            var org = Org(c.Id(1));
            var project = org["projects"].FirstOrDefault(p => (long)p["id"] == c.Id(2)) ?? throw new ApiError(404, "No such project");
            return (org, project);
        }

        /// <summary>Allowed while the project holds fewer models than the user's plan allows.</summary>
        static object CanUpload(Call c)
        {
            var user = Caller(c);
            var (org, project) = Project(c, user);
            int limit = (int)user["upload_limit"];
            bool allowed = project["models"].Count() < limit;
            return new JObject
            {
                ["message"] = allowed ? "Upload allowed" : "The " + user["plan"] + " plan allows " + limit + " models in a project",
                ["is_allowed"] = allowed,
                ["project_list"] = new JArray(org["projects"].Select(p => new JObject { ["project_id"] = p["id"], ["name"] = p["name"] }))
            };
        }

        static object CreateModel(Call c)
        {
            var (_, project) = Project(c, Caller(c));
            if (string.IsNullOrEmpty(c["name"]) || string.IsNullOrEmpty(c["file_path"])) throw new ApiError(422, "The name and file path are required.");
            long id = Data["orgs"].SelectMany(o => o["projects"]).SelectMany(p => p["models"]).Select(m => (long)m["id"]).DefaultIfEmpty(0).Max() + 1;
            ((JArray)project["models"]).Add(new JObject
            {
                ["id"] = id, ["name"] = c["name"], ["desc"] = "", ["scaling"] = (int)double.Parse(c["metrics"] ?? "1", CultureInfo.InvariantCulture),
                ["file_path"] = c["file_path"], ["size"] = c["size"], ["source"] = c["source"], ["up_axis"] = c["up_axis"],
                ["folder_path"] = c["folder_path"], ["thumbnail"] = c["thumbnail"]
            });
            return new JObject { ["message"] = "Model created", ["id"] = id };
        }

        static object Slack(Call c)
        {
            if (string.IsNullOrEmpty(c["event_name"])) throw new ApiError(422, "The event name is required.");
            Console.WriteLine("Slack report: " + c["event_name"] + " (user " + c["user_id"] + "): " + c["event_desc"]);
            return new JObject { ["message"] = "Reported" };
        }
    }
}
