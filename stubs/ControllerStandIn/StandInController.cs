// Stand-in for the update controller and the CDN, the maker's servers, which can't be had here.
// It answers the calls of the agent's UpdateControllerClient on http://localhost:PORT/ and serves
// package files over https://localhost:HTTPS-PORT/files/, and records every request with its body.
//
//   mono ControllerStandIn.exe --port 8080 --record record.jsonl [--schedule upgrade.json]
//        [--https-port 8443 --files DIR --cert server.cer --key server.pvk] [--refuse-bulk] [--refuse-status]
//
// --refuse-bulk answers the bulk version post with 404 and --refuse-status answers status updates
// with 503. The schedule is served to each machine until that machine reports a status for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ControllerStandIn
{
    public class RecordedCall
    {
        public DateTime Time { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
        public int Status { get; set; }
    }

    public class StandInController : IDisposable
    {
        private readonly Dictionary<string, string> m_options;
        private readonly Dictionary<string, Guid> m_machineIds = new Dictionary<string, Guid>();
        private readonly HashSet<string> m_reported = new HashSet<string>();
        private readonly HttpListener m_listener = new HttpListener();

        public StandInController(Dictionary<string, string> options)
        {
            m_options = options;
        }

        private readonly List<RecordedCall> m_calls = new List<RecordedCall>();

        public bool RefuseBulk { get; set; }

        public bool RefuseStatus { get; set; }

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                options[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            }

            var controller = new StandInController(options) { RefuseBulk = options.ContainsKey("refuse-bulk"), RefuseStatus = options.ContainsKey("refuse-status") };
            controller.Start();
            Console.WriteLine("Update controller stand-in on " + string.Join(" ", controller.m_listener.Prefixes));
            Task.Delay(-1).Wait();
        }

        public void Start()
        {
            m_listener.Prefixes.Add($"http://localhost:{m_options["port"]}/");
            if (m_options.TryGetValue("https-port", out string httpsPort))
            {
                // Mono's HttpListener takes the server certificate for a port from this folder.
                string certificates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
                Directory.CreateDirectory(certificates);
                File.Copy(m_options["cert"], Path.Combine(certificates, httpsPort + ".cer"), true);
                File.Copy(m_options["key"], Path.Combine(certificates, httpsPort + ".pvk"), true);
                m_listener.Prefixes.Add($"https://localhost:{httpsPort}/");
            }

            m_listener.Start();
            Task.Run(async () =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context = await m_listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose() => m_listener.Close();

        /// <summary>
        /// The calls recorded so far, oldest first.
        /// </summary>
        public RecordedCall[] Calls()
        {
            lock (m_machineIds)
            {
                return m_calls.ToArray();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            byte[] answer = new byte[0];
            Match machine = Regex.Match(path, "^/machines/([^/]+)(/.*)?$");
            lock (m_machineIds)
            {
                if (request.HttpMethod == "GET" && path == "/machines")
                {
                    string sid = request.QueryString["sid"];
                    if (!m_machineIds.ContainsKey(sid))
                    {
                        m_machineIds[sid] = Guid.NewGuid();
                    }

                    answer = Json(new JObject { ["MachineId"] = m_machineIds[sid].ToString() });
                }
                else if (request.HttpMethod == "POST" && machine.Success && machine.Groups[2].Value == "/components")
                {
                    status = RefuseBulk ? 404 : 200;
                }
                else if (request.HttpMethod == "POST" && machine.Success && machine.Groups[2].Value.StartsWith("/components/"))
                {
                    status = 200;
                }
                else if (request.HttpMethod == "GET" && machine.Success && machine.Groups[2].Value == "/scheduledupdates")
                {
                    string schedule = m_options.TryGetValue("schedule", out string file) && File.Exists(file) ? File.ReadAllText(file) : null;
                    string upgradeId = schedule == null ? null : (string)JObject.Parse(schedule)["UpgradeId"];
                    status = schedule == null || m_reported.Contains(machine.Groups[1].Value + "/" + upgradeId) ? 204 : 200;
                    answer = status == 200 ? Encoding.UTF8.GetBytes(schedule) : answer;
                }
                else if (request.HttpMethod == "PUT" && machine.Success && Regex.IsMatch(machine.Groups[2].Value, "^/scheduledupdates/[^/]+/state$"))
                {
                    status = RefuseStatus ? 503 : 200;
                    if (status == 200)
                    {
                        m_reported.Add(machine.Groups[1].Value + "/" + machine.Groups[2].Value.Split('/')[2]);
                    }
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("/files/") && m_options.TryGetValue("files", out string files)
                    && File.Exists(Path.Combine(files, path.Substring("/files/".Length))))
                {
                    answer = File.ReadAllBytes(Path.Combine(files, path.Substring("/files/".Length)));
                }
                else
                {
                    status = 404;
                }

                var call = new RecordedCall
                {
                    Time = DateTime.Now,
                    Method = request.HttpMethod,
                    Url = request.Url.ToString(),
                    Headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key]),
                    Body = body,
                    Status = status
                };
                m_calls.Add(call);
                if (m_options.TryGetValue("record", out string record))
                {
                    File.AppendAllText(record, JsonConvert.SerializeObject(call) + Environment.NewLine);
                }
            }

            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private static byte[] Json(JObject value) => Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
    }
}
