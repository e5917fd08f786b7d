// Stand-in for the model storage (Amazon S3, path-style /bucket/key) that the upload part calls:
// objects are files under a folder. Serves object PUT (aws-chunked bodies decoded), HEAD, and the
// multipart calls initiate (POST ?uploads), upload part (PUT ?partNumber&uploadId), complete (POST ?uploadId).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AlmevoServer
{
    public class S3Storage
    {
        const string Ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        readonly string root;

        public S3Storage(string folder)
        {
            root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
        }

        public void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
            int slash = path.IndexOf('/');
            // A path with no key, such as a bare bucket name, gets 404 NoSuchKey here, whereas S3
            // answers requests on the bucket itself.
            if (slash <= 0) { Server.Reply(ctx, 404, Error("NoSuchKey")); return; }
            string bucket = path.Substring(0, slash), key = path.Substring(slash + 1);
            var file = Path.Combine(root, bucket, key.Replace('/', Path.DirectorySeparatorChar));
            var q = Query(req.Url.Query);
            string id;
            switch (req.HttpMethod)
            {
                case "PUT":
                    // An unknown uploadId is not rejected here, because Save creates its folder;
                    // S3 answers NoSuchUpload.
                    if (q.TryGetValue("uploadId", out id))
                        Save(ctx, Path.Combine(UploadDir(id), q["partNumber"]));
                    else
                        Save(ctx, file);
                    Server.Reply(ctx, 200);
                    break;
                case "HEAD":
                    if (!File.Exists(file)) { Server.Reply(ctx, 404); break; }
                    // The ETag is the MD5 of the whole file even for an object built from parts,
                    // unlike S3, whose multipart ETags end in "-" and the part count.
                    ctx.Response.Headers["ETag"] = ETag(File.ReadAllBytes(file));
                    ctx.Response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(file).ToString("R");
                    ctx.Response.ContentLength64 = new FileInfo(file).Length;
                    break;
                case "POST" when q.ContainsKey("uploads"):
                    id = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(UploadDir(id));
                    Server.Reply(ctx, 200, Xml("InitiateMultipartUploadResult", bucket, key, new XElement(XName.Get("UploadId", Ns), id)));
                    break;
                case "POST" when q.TryGetValue("uploadId", out id):
                    // Only the part numbers are read; S3 also checks the part ETags in the
                    // request, which this stub ignores.
                    var parts = XDocument.Load(req.InputStream).Descendants(XName.Get("PartNumber", Ns)).Select(p => p.Value);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (var output = File.Create(file))
                        foreach (var part in parts)
                            using (var input = File.OpenRead(Path.Combine(UploadDir(id), part)))
                                input.CopyTo(output);
                    Directory.Delete(UploadDir(id), true);
                    Server.Reply(ctx, 200, Xml("CompleteMultipartUploadResult", bucket, key, new XElement(XName.Get("ETag", Ns), ETag(File.ReadAllBytes(file)))));
                    break;
                // GET and DELETE on objects end here with 405, though S3 serves them.
                default:
                    Server.Reply(ctx, 405, Error("MethodNotAllowed"));
                    break;
            }
        }

        string UploadDir(string id) => Path.Combine(root, ".uploads", Path.GetFileName(id));

        // Writes the request body to the file; the SDK sends it aws-chunked over plain HTTP.
        static void Save(HttpListenerContext ctx, string file)
        {
            var req = ctx.Request;
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            var data = body.ToArray();
            if ((req.Headers["Content-Encoding"] ?? "").Contains("aws-chunked") || (req.Headers["x-amz-content-sha256"] ?? "").StartsWith("STREAMING-"))
                data = Unchunk(data);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            ctx.Response.Headers["ETag"] = ETag(data);
        }

        // aws-chunked: "size-hex[;chunk-signature=...]\r\n" data "\r\n" ..., ended by a 0-size chunk and trailers.
        static byte[] Unchunk(byte[] b)
        {
            var o = new MemoryStream();
            for (int i = 0; ;)
            {
                int eol = i;
                while (b[eol] != '\r' || b[eol + 1] != '\n') eol++;
                int size = Convert.ToInt32(Encoding.ASCII.GetString(b, i, eol - i).Split(';')[0].Trim(), 16);
                if (size == 0) return o.ToArray();
                o.Write(b, eol + 2, size);
                i = eol + 2 + size + 2;
            }
        }

        static Dictionary<string, string> Query(string query)
        {
            var q = new Dictionary<string, string>();
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                q[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            return q;
        }

        static string ETag(byte[] data)
        {
            using (var md5 = MD5.Create())
                return "\"" + BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant() + "\"";
        }

        static string Xml(string name, string bucket, string key, XElement extra) =>
            new XElement(XName.Get(name, Ns), new XElement(XName.Get("Bucket", Ns), bucket), new XElement(XName.Get("Key", Ns), key), extra).ToString();

        static string Error(string code) => new XElement("Error", new XElement("Code", code)).ToString();
    }
}
