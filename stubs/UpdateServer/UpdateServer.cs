// Stand-in for the servers XBook reaches as http://updates.example and http://api.example, which
// cannot be reached here. Programs reach it through a proxy setting (http_proxy), so the addresses
// in their code stay as they are. It answers from a data folder:
//   settings/<name>            a setting's value: /index.php/setting/getsetting lists them all
//   databases/<version>.zip    book database updates: /index.php/databases/updatedb?version=V
//   audios/<version>.zip       audio database updates: /index.php/media/audiosUpdatedbversions?version=V
//   avatars/                   where /index.php/avatar/uploadavatar stores the uploaded upfile
//   anything else              served by its path, "Range: bytes=N-" answered 206 with the rest
// Usage: mono UpdateServer.exe <data folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using MimeKit;

namespace UpdateServer
{
    public static class Server
    {
        static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            Console.WriteLine("UpdateServer: serving " + args[0] + " on port " + args[1]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>Starts answering on http://*:port/ from the data folder.</summary>
        public static HttpListener Start(string dataFolder, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => Answer(dataFolder, context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(string data, HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string path = request.Url.AbsolutePath;
            Console.WriteLine("UpdateServer: " + request.HttpMethod + " " + request.Url);
            try
            {
                if (path == "/index.php/setting/getsetting")
                    Json(response, Directory.GetFiles(Path.Combine(data, "settings"))
                        .Select(f => new Dictionary<string, string> { { "name", Path.GetFileName(f) }, { "value", File.ReadAllText(f).Trim() } }).ToArray());
                else if (path == "/index.php/databases/updatedb")
                    Json(response, Newest(data, "databases", request));
                else if (path == "/index.php/media/audiosUpdatedbversions")
                    Json(response, Newest(data, "audios", request));
                else if (path == "/index.php/avatar/uploadavatar")
                    Json(response, Upload(data, request));
                else
                    SendFile(Path.Combine(data, Uri.UnescapeDataString(path).TrimStart('/')), request, response);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("UpdateServer: " + request.Url + ": " + e.Message);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        static void Json(HttpListenerResponse response, object value)
        {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>The newest update zip above the asked version, else download "null".</summary>
        static Dictionary<string, string> Newest(string data, string folder, HttpListenerRequest request)
        {
            string asked = request.QueryString["version"] ?? "0";
            double version;
            var newest = Directory.GetFiles(Path.Combine(data, folder), "*.zip")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(v => double.TryParse(v, out version) && version > double.Parse(asked))
                .OrderByDescending(v => double.Parse(v)).FirstOrDefault();
            return new Dictionary<string, string>
            {
                { "version", newest ?? asked },
                { "download", newest == null ? "null" : "http://" + request.Headers["Host"] + "/" + folder + "/" + newest + ".zip" },
            };
        }

        /// <summary>Stores the multipart upfile under avatars/: code 5000 with the avatar's URL, else 2000.</summary>
        static Dictionary<string, string> Upload(string data, HttpListenerRequest request)
        {
            var form = (Multipart)MimeEntity.Load(ContentType.Parse(request.ContentType), request.InputStream);
            var fields = form.OfType<MimePart>().ToDictionary(p => p.ContentDisposition.Parameters["name"], p => p);
            MimePart upfile;
            if (!fields.TryGetValue("upfile", out upfile) || upfile.FileName == null)
                return new Dictionary<string, string> { { "code", "2000" }, { "error", "没有上传的图片" } };
            string user = fields.ContainsKey("userid") ? ((TextPart)fields["userid"]).Text : "user";
            string name = Path.GetFileName(user) + ".jpg";
            Directory.CreateDirectory(Path.Combine(data, "avatars"));
            using (var file = File.Create(Path.Combine(data, "avatars", name)))
                upfile.Content.DecodeTo(file);
            string url = "http://" + request.Headers["Host"] + "/avatars/" + name;
            return new Dictionary<string, string> { { "code", "5000" }, { "avatar", url } };
        }

        static void SendFile(string file, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using (var input = File.OpenRead(file))
            {
                long start = 0;
                string range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    start = Math.Min(long.Parse(range.Substring(6, range.Length - 7)), input.Length);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + (input.Length - 1) + "/" + input.Length);
                }
                input.Position = start;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = input.Length - start;
                input.CopyTo(response.OutputStream);
            }
        }
    }
}
