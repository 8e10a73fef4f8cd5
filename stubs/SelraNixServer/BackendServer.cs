// Stand-in for the product's backend: the REST routes the client calls, with accounts, sessions,
// mail, posts and managed libraries kept in memory and SAS keys for the storage account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelraNixServer
{
    public class BackendServer : IDisposable
    {
        // The published key of the storage emulator's development account.
        public const string DevelopmentAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        public class Account
        {
            public string Password;
            public int RoleId = 1;
            public string ResetCode;
        }

        public class Mail
        {
            public string From;
            public List<string> Recipients;
            public string Subject;
            public string HtmlContent;
            public string AttachmentName;
            public byte[] Attachment;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly CloudStorageAccount storageAccount;
        private readonly object storeLock = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public readonly List<Mail> Mails = new List<Mail>();
        public readonly List<JObject> Posts = new List<JObject>();
        public readonly List<JObject> ManagedLibraries = new List<JObject>();
        public readonly List<JObject> Articles = new List<JObject>();

        public string Address { get; }

        public BackendServer(int port, Uri blobEndpoint, Uri tableEndpoint, string accountKey)
        {
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            string accountName = blobEndpoint.AbsolutePath.Trim('/');
            storageAccount = new CloudStorageAccount(new StorageCredentials(accountName, accountKey), blobEndpoint, null, tableEndpoint, null);
        }

        public void AddAccount(string email, string password)
        {
            lock (storeLock) accounts[email] = new Account { Password = password };
        }

        /// <summary>
        /// Raises or lowers an account's role. Nothing on the wire reaches this: only a test's own
        /// call does.
        /// </summary>
        public void SetRole(string email, int roleId)
        {
            lock (storeLock) accounts[email].RoleId = roleId;
        }

        /// <summary>
        /// Adds the managed libraries of a JSON file: an array of libraries as the client's MLibrary,
        /// each with its "Articles" as the client's _article.
        /// </summary>
        public void AddManagedLibraries(string file)
        {
            lock (storeLock)
                foreach (JObject library in JArray.Parse(File.ReadAllText(file)))
                {
                    foreach (JObject article in library["Articles"]) Articles.Add(new JObject(article) { ["Library"] = library["_name"] });
                    library.Remove("Articles");
                    ManagedLibraries.Add(library);
                }
        }

        /// <summary>
        /// Creates the container and the tables the client uses, then serves requests.
        /// </summary>
        public void Start()
        {
            StorageCredentials sas = new StorageCredentials(NewSASKey());
            new CloudBlobContainer(new Uri(storageAccount.BlobEndpoint + "/central"), sas).CreateIfNotExists();
            CloudTableClient tableClient = new CloudTableClient(storageAccount.TableEndpoint, sas);
            foreach (string table in new[] { "noggletable", "nogglepedia", "nogglepediaitems" })
            {
                tableClient.GetTableReference(table).CreateIfNotExists();
            }
            listener.Start();
            Task.Run(() => Serve());
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        private string NewSASKey()
        {
            return storageAccount.GetSharedAccessSignature(new SharedAccessAccountPolicy
            {
                Permissions = SharedAccessAccountPermissions.Read | SharedAccessAccountPermissions.Write | SharedAccessAccountPermissions.Delete
                    | SharedAccessAccountPermissions.List | SharedAccessAccountPermissions.Add | SharedAccessAccountPermissions.Create | SharedAccessAccountPermissions.Update,
                Services = SharedAccessAccountServices.Blob | SharedAccessAccountServices.Table,
                ResourceTypes = SharedAccessAccountResourceTypes.Service | SharedAccessAccountResourceTypes.Container | SharedAccessAccountResourceTypes.Object,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(4),
                Protocols = SharedAccessProtocol.HttpsOrHttp
            });
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                int status;
                string answer;
                try
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    JObject input = body.Trim().StartsWith("{") ? JObject.Parse(body) : new JObject();
                    lock (storeLock)
                    {
                        status = Route(context.Request, input, out answer);
                    }
                }
                catch (Exception e)
                {
                    status = 500;
                    answer = JsonConvert.SerializeObject(new { errorMessage = e.Message });
                }
                byte[] output = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = output.Length;
                context.Response.OutputStream.Write(output, 0, output.Length);
                context.Response.Close();
            }
        }

        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(new { errorMessage = message });
        }

        private int Route(HttpListenerRequest request, JObject input, out string answer)
        {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            string session = request.Headers["X-Blson-SessionID"];
            string user = session != null && sessions.ContainsKey(session) ? sessions[session] : null;

            // Routes that need no session: sign-in, password reset and the calls that carry the
            // account's e-mail and password themselves.
            switch (route)
            {
                case "POST /user":
                    {
                        string email = (string)input["email"];
                        if (email == null || !accounts.ContainsKey(email) || accounts[email].Password != (string)input["password"])
                        {
                            answer = Error("Invalid e-mail or password");
                            return 401;
                        }
                        string token = Guid.NewGuid().ToString("N");
                        sessions[token] = email.ToLowerInvariant();
                        answer = SessionAnswer(token);
                        return 200;
                    }
                case "POST /user/request_reset":
                    {
                        string email = (string)input["email"];
                        if (email == null || !accounts.ContainsKey(email)) { answer = Error("Unknown account"); return 404; }
                        accounts[email].ResetCode = new Random().Next(100000, 999999).ToString();
                        Mails.Add(new Mail { From = "backend", Recipients = new List<string> { email }, Subject = "Password reset", HtmlContent = accounts[email].ResetCode });
                        answer = "{}";
                        return 200;
                    }
                case "POST /user/reset":
                    {
                        string email = (string)input["email"];
                        if (email == null || !accounts.ContainsKey(email) || accounts[email].ResetCode == null || accounts[email].ResetCode != (string)input["code"])
                        {
                            answer = Error("Invalid reset code");
                            return 400;
                        }
                        accounts[email].Password = (string)input["new_password"];
                        accounts[email].ResetCode = null;
                        answer = "{}";
                        return 200;
                    }
                case "POST /api/users/init_trial":
                    answer = Error("Trial activation is not available for this account");
                    return 403;
                case "POST /api/keywords/get_tags":
                    answer = KeywordTags((string)input["text"] ?? string.Empty);
                    return 200;
                case "POST /api/managed/libraries":
                case "POST /api/managed/search":
                    {
                        string email = (string)input["email"];
                        if (email == null || !accounts.ContainsKey(email) || accounts[email].Password != (string)input["password"])
                        {
                            answer = Error("Invalid e-mail or password");
                            return 401;
                        }
                        answer = route.EndsWith("libraries")
                            ? JsonConvert.SerializeObject(ManagedLibraries)
                            : ManagedSearch((string)input["library"], (string)input["query"] ?? string.Empty, (int?)input["limit"] ?? 10);
                        return 200;
                    }
            }

            if (user == null)
            {
                answer = Error("No valid session");
                return 401;
            }
            switch (route)
            {
                case "GET /user":
                    answer = SessionAnswer(session);
                    return 200;
                case "DELETE /user":
                    sessions.Remove(session);
                    answer = "{}";
                    return 200;
                case "GET /api/users/get_user_by_email":
                    {
                        // A filter of the form {"filters":[{"name":"email","op":"eq","val":...}]}.
                        string email = (string)JObject.Parse(request.QueryString["q"])["filters"][0]["val"];
                        if (!accounts.ContainsKey(email)) { answer = Error("Unknown account"); return 404; }
                        answer = JsonConvert.SerializeObject(new { objects = new[] { new JObject { ["email"] = email.ToLowerInvariant(), ["true"] = new JArray(new JObject { ["role_id"] = accounts[email].RoleId }) } } });
                        return 200;
                    }
                case "GET /api/library/get_upload_download_SAS_key":
                case "GET /api/library/get_table_SAS_key":
                    answer = JsonConvert.SerializeObject(new { sas = NewSASKey(), Expiry = DateTime.UtcNow.AddHours(4).ToString("yyyy-MM-ddTHH:mm:ssZ") });
                    return 200;
                case "POST /api/support/send_info":
                case "POST /api/support/send_mail":
                    {
                        string attachment = (string)input["attachment"];
                        Mails.Add(new Mail
                        {
                            From = user,
                            Recipients = input["recipients"].Select(r => (string)r).ToList(),
                            Subject = (string)input["subject"],
                            HtmlContent = (string)input["html_content"],
                            AttachmentName = (string)input["attachment_name"],
                            Attachment = string.IsNullOrEmpty(attachment) ? null : Convert.FromBase64String(attachment)
                        });
                        answer = "{}";
                        return 200;
                    }
                case "POST /api/maps/post_knowledge_map":
                    input["author"] = user;
                    Posts.Add(input);
                    answer = "posted " + (string)input["name"];
                    return 200;
            }
            answer = Error("Unknown route " + route);
            return 404;
        }

        private string SessionAnswer(string token)
        {
            return JsonConvert.SerializeObject(new { session_token = token, session_id = token, email = sessions[token] });
        }

        /// <summary>
        /// The ten most frequent words of four letters or more, comma separated.
        /// </summary>
        private static string KeywordTags(string text)
        {
            return string.Join(",", Regex.Matches(text.ToLowerInvariant(), @"\w{4,}").Cast<Match>()
                .GroupBy(m => m.Value).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(10).Select(g => g.Key));
        }

        /// <summary>
        /// Articles of the library with the query in any of their texts, best first by their Score:
        /// how often the query occurs in those texts.
        /// </summary>
        private string ManagedSearch(string library, string query, int limit)
        {
            List<JObject> found = Articles.Where(a => (string)a["Library"] == library)
                .Select(a => new JObject(a) { ["Score"] = a.Properties().Where(p => p.Name != "Library" && p.Value.Type == JTokenType.String).Sum(p => Regex.Matches((string)p.Value, Regex.Escape(query), RegexOptions.IgnoreCase).Count) })
                .Where(a => (int)a["Score"] > 0).OrderByDescending(a => (int)a["Score"]).ToList();
            return JsonConvert.SerializeObject(new { Status = "OK", Articles = found.Take(limit), FoundHits = found.Count });
        }
    }
}
