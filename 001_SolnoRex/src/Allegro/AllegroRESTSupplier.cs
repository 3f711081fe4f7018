using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SolnoRex
{
    /// <summary>
    /// Supplies what the REST client needs to reach Allegro: the API and sign-in addresses and the
    /// program's client id and secret (appSettings AllegroApiUrl, AllegroAuthUrl, AllegroClientId,
    /// AllegroClientSecret, with Allegro's real addresses as defaults), and the HTTP calls.
    /// </summary>
    public class AllegroRESTSupplier
    {
        public const string MEDIA_TYPE = "application/vnd.allegro.public.v1+json";

        public string ApiUrl = Setting("AllegroApiUrl", "https://api.allegro.pl");
        public string AuthUrl = Setting("AllegroAuthUrl", "https://allegro.pl/auth/oauth");
        public string ClientId = Setting("AllegroClientId", "");
        public string ClientSecret = Setting("AllegroClientSecret", "");

        private static string Setting(string name, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? defaultValue : value.TrimEnd('/');
        }

        /// <summary>
        /// Calls the API with the bearer token; the answer is parsed JSON (null for an empty body).
        /// A refused call throws a WebException whose message carries the API's error text.
        /// </summary>
        public JToken Call(string method, string path, string token, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(ApiUrl + path);
            request.Method = method;
            request.Accept = MEDIA_TYPE;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Timeout = 30000;

            return Send(request, body == null ? null : JsonConvert.SerializeObject(body), MEDIA_TYPE);
        }

        /// <summary>
        /// Posts a form to the sign-in service with the program's client id and secret.
        /// </summary>
        public JToken Authorize(string path, Dictionary<string, string> form)
        {
            var request = (HttpWebRequest)WebRequest.Create(AuthUrl + path);
            request.Method = "POST";
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret));
            request.Timeout = 30000;

            return Send(request, string.Join("&", form.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))), "application/x-www-form-urlencoded");
        }

        private static JToken Send(HttpWebRequest request, string body, string contentType)
        {
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Parse(response);
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                JToken error = Parse((HttpWebResponse)e.Response);
                string message = (string)error?.SelectToken("errors[0].userMessage") ?? (string)error?.SelectToken("errors[0].message") ?? (string)error?["error"] ?? e.Message;
                throw new WebException(message, e, e.Status, e.Response);
            }
        }

        private static JToken Parse(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
        }
    }
}
