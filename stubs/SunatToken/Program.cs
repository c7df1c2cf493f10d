// Stand-in for SUNAT's OAuth2 token service (dispatch-guide API), which can't be reached here.
// It answers a password grant posted to .../clientessol/{client_id}/oauth2/token/ and nothing else.
// Usage: SunatToken.exe PREFIX CLIENT_ID CLIENT_SECRET USER PASSWORD
//   e.g. SunatToken.exe http://127.0.0.1:8085/ ID SECRET USER PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ComInterOpExample
{
    class Program
    {
        static void Main(string[] args)
        {
            string clientId = args[1], clientSecret = args[2], userName = args[3], passWord = args[4];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;

                int status;
                string body;
                string path = request.Url.AbsolutePath;
                if (request.HttpMethod != "POST" || !path.EndsWith("/clientessol/" + clientId + "/oauth2/token/"))
                {
                    status = 404;
                    body = "{\"error\":\"not_found\"}";
                }
                else
                {
                    Dictionary<string, string> form = ReadForm(request);
                    if (Field(form, "grant_type") != "password")
                    {
                        status = 400;
                        body = "{\"error\":\"unsupported_grant_type\"}";
                    }
                    else if (Field(form, "client_id") != clientId || Field(form, "client_secret") != clientSecret)
                    {
                        status = 401;
                        body = "{\"error\":\"invalid_client\"}";
                    }
                    else if (Field(form, "username") != userName || Field(form, "password") != passWord)
                    {
                        status = 400;
                        body = "{\"error\":\"invalid_grant\"}";
                    }
                    else
                    {
                        // A new token for each grant
                        status = 200;
                        body = "{\"access_token\":\"" + Guid.NewGuid().ToString("N") + "\",\"token_type\":\"Bearer\",\"expires_in\":3600}";
                    }
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        // Reads an application/x-www-form-urlencoded body
        static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            foreach (string pair in text.Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    form[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
            return form;
        }

        static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : null;
        }
    }
}
