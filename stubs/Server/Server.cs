// Stand-in for the rendering back-end of shared/api.md, which can't be had here. Sign-in prints
// the SMS code instead of sending it, and rendering gives each artwork a blank placeholder picture,
// one step a poll; the rest works for real on state held in memory, seeded from data.json.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaltaTo.Stubs
{
    public class Server
    {
        private readonly string url;
        private readonly TextWriter log;
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Random random = new Random();
        private readonly JArray tasks;
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> users = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();

        /// <param name="url">the listening URL, ending with "/"</param>
        /// <param name="log">where the SMS codes are printed</param>
        public Server(string url, TextWriter log)
        {
            this.url = url;
            this.log = log;
            tasks = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(folder, "data.json")))["tasks"];
            listener.Prefixes.Add(url);
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/", Console.Out);
            server.Start();
            Console.WriteLine("Serving on " + server.url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Reply(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.Substring(new Uri(url).AbsolutePath.Length);
            string route = request.HttpMethod + " " + path;
            JObject body = request.HasEntityBody ? JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) : null;
            JObject user = null;
            string authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Bearer "))
            {
                tokens.TryGetValue(authorization.Substring(7), out user);
            }

            if (route == "POST api/sms/send")
            {
                string mobile = (string)body["mobile"];
                if (mobile == null || !Regex.IsMatch(mobile, @"^\d{11}$"))
                {
                    Json(response, 400, new JObject { ["error"] = "invalid mobile" });
                    return;
                }
                codes[mobile] = random.Next(1000000).ToString("D6");
                log.WriteLine("SMS code for " + mobile + ": " + codes[mobile]);
                Json(response, 200, new JObject { ["success"] = true });
            }
            else if (route == "POST api/sms/login")
            {
                string mobile = (string)body["mobile"];
                string code;
                if (mobile == null || !codes.TryGetValue(mobile, out code) || code != (string)body["code"])
                {
                    Json(response, 401, new JObject { ["error"] = "wrong code" });
                    return;
                }
                codes.Remove(mobile);
                if (!users.TryGetValue(mobile, out user))
                {
                    user = new JObject
                    {
                        ["id"] = Guid.NewGuid().ToString("N"),
                        ["username"] = mobile,
                        ["nickname"] = "用户" + mobile.Substring(7),
                        ["mobile"] = mobile,
                        ["status"] = 1,
                        ["credit"] = 100,
                    };
                    users[mobile] = user;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                Json(response, 200, new JObject { ["access_token"] = token, ["user_id"] = user["id"], ["user_info"] = user });
            }
            else if (path.StartsWith("api/") && user == null)
            {
                Json(response, 401, new JObject { ["error"] = "unknown token" });
            }
            else if (route == "GET api/user/profile")
            {
                Json(response, 200, user);
            }
            else if (route == "GET api/artworks")
            {
                JObject task = tasks.Children<JObject>().FirstOrDefault(t => (string)t["id"] == request.QueryString["task_id"]);
                if (task == null)
                {
                    Json(response, 404, new JObject { ["error"] = "no such task" });
                    return;
                }
                if ((string)task["status"] == "RUNNING")
                {
                    RenderStep(task);
                }
                JObject header = new JObject(task.Properties().Where(p => p.Name != "artworks"));
                JArray list = new JArray();
                foreach (JObject artwork in task["artworks"])
                {
                    JObject item = (JObject)artwork.DeepClone();
                    if (item["img_url"] != null)
                    {
                        item["img_url"] = url + (string)item["img_url"];
                    }
                    item["task"] = header;
                    list.Add(item);
                }
                Json(response, 200, list);
            }
            else if (request.HttpMethod == "DELETE" && path.StartsWith("api/artworks/"))
            {
                string id = path.Substring("api/artworks/".Length);
                JToken artwork = tasks.SelectTokens("[*].artworks[*]").FirstOrDefault(a => (string)a["id"] == id);
                if (artwork == null)
                {
                    Json(response, 404, new JObject { ["error"] = "no such artwork" });
                    return;
                }
                artwork.Remove();
                Json(response, 200, new JObject { ["success"] = true });
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("images/") && File.Exists(Path.Combine(folder, "images", Path.GetFileName(path))))
            {
                Reply(response, 200, "image/png", File.ReadAllBytes(Path.Combine(folder, "images", Path.GetFileName(path))));
            }
            else if (route == "GET agreement/user" || route == "GET agreement/privacy")
            {
                string title = path == "agreement/user" ? "用户协议" : "隐私协议";
                Reply(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body><h1>" + title + "</h1><p>本页为示例服务器的占位文本。</p></body></html>"));
            }
            else
            {
                Json(response, 404, new JObject { ["error"] = "not found" });
            }
        }

        /// <summary>
        /// The renderer's stand-in: the first artwork without a picture gets one; when none is
        /// left, the task is finished.
        /// </summary>
        private static void RenderStep(JObject task)
        {
            JArray artworks = (JArray)task["artworks"];
            for (int i = 0; i < artworks.Count; i++)
            {
                if (artworks[i]["img_url"] == null)
                {
                    artworks[i]["img_url"] = i % 2 == 0 ? "images/portrait.png" : "images/landscape.png";
                    return;
                }
            }
            task["status"] = "FINISHED";
        }

        private static void Json(HttpListenerResponse response, int status, JToken body)
        {
            Reply(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToString()));
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
