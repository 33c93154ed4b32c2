// Stand-in for the provisioning API and its token server: serves a JSON data file, read again on each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProvisioningApi
    {
    /// <summary>
    /// "ProvisioningApi.exe DATA.json [PREFIX]" serves the data file; "ProvisioningApi.exe encrypt
    /// KEY TEXT" prints TEXT encrypted as Encryption.Decrypt reads it.
    /// </summary>
    public static class Program
        {
        /// <summary>
        /// The salt and iteration count that Encryption.Decrypt derives its key and IV with.
        /// </summary>
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("ActiveDirectory.Core");
        private const int Iterations = 1000;

        private static readonly HashSet<string> IssuedTokens = new HashSet<string>();

        public static void Main(string[] args)
            {
            if (args[0] == "encrypt")
                {
                Console.WriteLine(Encrypt(args[1], args[2]));
                return;
                }

            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://localhost:5080/");
            listener.Start();
            Console.WriteLine("Serving " + args[0] + " on " + string.Join(" ", listener.Prefixes));
            while (true)
                {
                var context = listener.GetContext();
                try
                    {
                    Handle(context, JsonConvert.DeserializeObject<Data>(File.ReadAllText(args[0])));
                    }
                catch (Exception ex)
                    {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                    }
                finally
                    {
                    context.Response.Close();
                    }
                }
            }

        private static void Handle(HttpListenerContext context, Data data)
            {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath);

            if (request.HttpMethod == "POST" && string.Join("/", path) == "connect/token")
                {
                IssueToken(context, data);
                return;
                }

            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !IssuedTokens.Contains(authorization.Substring(7)))
                {
                context.Response.StatusCode = 401;
                return;
                }

            if (path.Length < 2 || path[0] != "api" || request.HttpMethod != "GET")
                {
                context.Response.StatusCode = 404;
                return;
                }

            // A missing record answers 404 for users and groups, 204 for changes and passwords.
            var id = path.Length > 2 ? path[2] : null;
            JToken record = null;
            var missing = 404;
            switch (path[1])
                {
                case "changes":
                    record = GetChanges(data, id == null ? 0 : long.Parse(id));
                    missing = 204;
                    break;
                case "users":
                    record = Find(data.Users, id);
                    break;
                case "groups":
                    record = Find(data.Groups, id);
                    break;
                case "passwords":
                    record = Find(data.Passwords, id);
                    missing = 204;
                    break;
                }

            if (record == null)
                {
                context.Response.StatusCode = missing;
                return;
                }

            var text = record.Type == JTokenType.String ? record.ToString() : record.ToString(Formatting.None);
            Write(context, 200, Encrypt(data.OrganisationId.ToLower(), text));
            }

        /// <summary>
        /// Takes the client credentials from the Basic header or the form fields.
        /// </summary>
        private static void IssueToken(HttpListenerContext context, Data data)
            {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            var clientId = form["client_id"];
            var clientSecret = form["client_secret"];

            var authorization = context.Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Basic "))
                {
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
                clientId = WebUtility.UrlDecode(credentials[0]);
                clientSecret = credentials.Length > 1 ? WebUtility.UrlDecode(credentials[1]) : null;
                }

            if (clientId != data.ClientId || clientSecret != data.ClientSecret)
                {
                Write(context, 400, "{\"error\":\"invalid_client\"}");
                return;
                }

            var token = Guid.NewGuid().ToString("N");
            IssuedTokens.Add(token);
            Write(context, 200, JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = 3600 }));
            }

        /// <summary>
        /// The user and group changes whose Sequence is at least sequence, or null when there are none.
        /// </summary>
        private static JToken GetChanges(Data data, long sequence)
            {
            var users = (data.Changes?.ChangedUsers ?? new List<JObject>()).Where(c => SequenceOf(c) >= sequence).ToList();
            var groups = (data.Changes?.ChangedGroups ?? new List<JObject>()).Where(c => SequenceOf(c) >= sequence).ToList();
            if (!users.Any() && !groups.Any())
                return null;

            return JObject.FromObject(new
                {
                SequenceNumber = users.Concat(groups).Max(SequenceOf),
                ChangedUsers = users,
                ChangedGroups = groups
                });
            }

        private static long SequenceOf(JObject change)
            {
            return (long)change.GetValue("Sequence", StringComparison.OrdinalIgnoreCase);
            }

        private static JToken Find<T>(Dictionary<string, T> records, string id)
            {
            return id != null && records != null && records.TryGetValue(id, out var record) ? JToken.FromObject(record) : null;
            }

        private static void Write(HttpListenerContext context, int status, string text)
            {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

        public static string Encrypt(string key, string plainText)
            {
            using (var derive = new Rfc2898DeriveBytes(key, Salt, Iterations))
            using (var aes = Aes.Create())
                {
                // Mode and padding are left at the Aes defaults, CBC and PKCS7, which are the
                // settings Encryption.Decrypt sets explicitly, so with the same pass phrase, salt
                // and iteration count the Base64 text made here decrypts there.
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                using (var encryptor = aes.CreateEncryptor())
                    {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                    }
                }
            }
        }

    /// <summary>
    /// The data file: credentials, the changes, and the records by external id.
    /// </summary>
    public class Data
        {
        public string OrganisationId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public DataChanges Changes { get; set; }
        public Dictionary<string, JObject> Users { get; set; }
        public Dictionary<string, JObject> Groups { get; set; }
        public Dictionary<string, string> Passwords { get; set; }
        }

    public class DataChanges
        {
        public List<JObject> ChangedUsers { get; set; }
        public List<JObject> ChangedGroups { get; set; }
        }
    }
