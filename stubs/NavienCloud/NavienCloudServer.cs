// Stand-in for the Navien cloud's HTTP API, on loopback: sign-in and the unit list, checked
// against an accounts file. It has no MQTT broker.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace NavienCloud
{
    public class NavienCloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JsonArray accounts;
        private readonly ConcurrentDictionary<string, JsonObject> sessions = new ConcurrentDictionary<string, JsonObject>();
        private int requests;

        /// <summary>
        /// Requests answered so far.
        /// </summary>
        public int Requests => Volatile.Read(ref requests);

        /// <param name="apiUrl">The API's base URL on loopback, ending in a slash.</param>
        public NavienCloudServer(string apiUrl, string accountsFile)
        {
            accounts = JsonNode.Parse(File.ReadAllText(accountsFile))["accounts"].AsArray();
            listener.Prefixes.Add(apiUrl);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref requests);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                var (status, reply) = path.EndsWith("/login") ? Login(body)
                    : path.EndsWith("/common/getunits") ? GetUnits(context.Request.Headers["sessiontoken"])
                    : (404, Message("api.not_found"));
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, JsonObject) Login(string body)
        {
            JsonNode request = JsonNode.Parse(body);
            string email = (string)request?["email"], password = (string)request?["password"];
            foreach (JsonNode account in accounts)
            {
                if (!string.Equals((string)account["email"], email, StringComparison.OrdinalIgnoreCase) || (string)account["password"] != password)
                    continue;
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = account.AsObject();
                return (200, new JsonObject
                {
                    ["code"] = 200,
                    ["message"] = "SUCCESS",
                    ["data"] = new JsonObject
                    {
                        ["user"] = new JsonObject
                        {
                            ["token"] = token,
                            ["wssAccessKey"] = Guid.NewGuid().ToString("N"),
                            ["wssAccessSecretKey"] = Guid.NewGuid().ToString("N"),
                            ["wssSessionToken"] = Guid.NewGuid().ToString("N")
                        },
                        ["addtionalInfo"] = new JsonObject { ["internetId"] = token.Substring(0, 12) }
                    }
                });
            }
            return (401, Message("api.login.unmatched_user"));
        }

        private (int, JsonObject) GetUnits(string token)
        {
            if (token == null || !sessions.TryGetValue(token, out JsonObject account))
                return (401, Message("api.user.unauthorized"));
            var data = new JsonArray();
            foreach (JsonNode unit in account["units"].AsArray())
                data.Add(new JsonObject { ["addtionalInfo"] = unit.DeepClone() });
            return (200, new JsonObject { ["code"] = 200, ["message"] = "SUCCESS", ["data"] = data });
        }

        private static JsonObject Message(string message) => new JsonObject { ["message"] = message };
    }
}
