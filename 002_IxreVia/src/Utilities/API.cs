/*
 * Wraps the licensing server's HTTP API as static calls that return an APIResult instead of
 * throwing. Most public methods first check that a licence id is loaded, build a path under URL
 * that usually starts with that id, and pass it to MakeGETRequest or MakePOSTRequest. Those
 * helpers send the request through ApiWebClient and also accept JSON bodies from failed responses.
 * They read the status, message, result and result2 keys from a flat string dictionary and turn
 * any other failure into an ERROR result. URL, Licence.Id and Licence.InstanceId are shared static
 * state, so App's initializer and Config's licence loading must run before these calls give useful
 * answers.
 */
using Newtonsoft.Json;
using IxreVia.Database;
using IxreVia.Database.Models.Allegro;
using IxreVia.Database.Models.Couriers;
using IxreVia.Database.Models.Linker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace IxreVia.Utilities
{
    public static class API
    {
        /// <summary>
        /// Base address that every request path is appended to; App's Initialize methods overwrite
        /// it with their own server URL plus "/api".
        /// </summary>
        public static string URL = "https://allegrolinker.example/api";

        /// <summary>
        /// The only call here with no licence-id guard, since the path holds no licence id; it
        /// passes 35000 ms to ApiWebClient instead of the 2000 ms default.
        /// </summary>
        public static APIResult GenerateDemo(string email)
        {
            return MakePOSTRequest(
                "/order/demo",
                new Dictionary<string, string>()
                {
                    { "email", email },
                    { "instance_id", Licence.InstanceId }
                },
                35000
            );
        }

        public static APIResult GetApplicationLatestVersion()
        {
            if (!string.IsNullOrEmpty(Licence.Id))
            {
                return MakeGETRequest(String.Format("/{0}/application/latest-version", Licence.Id));
            }

            return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
        }

        /// <summary>
        /// Unlike the other calls, this uses WebRequest directly and does not go through the
        /// helpers. Network and HTTP errors are not caught here and reach the caller, and
        /// ApiWebClient's timeouts do not apply.
        /// </summary>
        public static APIResult DownloadApplicationLatestVersion(string targetPath)
        {
            if (string.IsNullOrEmpty(Licence.Id))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            var request = WebRequest.Create(URL + String.Format("/{0}/application/download-latest-version", Licence.Id));

            using (var response = request.GetResponse())
            {
                // A declared length of zero returns ERROR before File.Create runs, so no empty
                // package file is left behind; an unknown length (-1) goes on to the copy.
                if (response.ContentLength == 0)
                {
                    return new APIResult("ERROR", "Błąd podczas pobierania paczki instalacyjnej.");
                }

                using (var destinationStream = File.Create(targetPath, 16384))
                using (var responseStream = response.GetResponseStream())
                {
                    byte[] buffer = new byte[16384];
                    int bytes;

                    // Copies in 16 KB chunks; the last Read returns 0, writing zero bytes does
                    // nothing, and the loop then ends.
                    do
                    {
                        bytes = responseStream.Read(buffer, 0, 16384);
                        destinationStream.Write(buffer, 0, bytes);
                    }
                    while (bytes > 0);
                }
            }

            // Success carries no result; the caller finds the package at targetPath.
            return new APIResult();
        }

        /// <summary>
        /// Registers the instance id (the argument when non-empty, else the stored one) and sends
        /// usage counts taken from the local database with it.
        /// </summary>
        public static APIResult RegisterInstance(string instanceId = "")
        {
            if (string.IsNullOrEmpty(Licence.Id))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            Database.Database db = DatabaseFactory.GetInstance();

            // Each value is a separate query on the database singleton, turned into a string.
            // Account names are joined with commas, so accounts "a" and "b" become "a,b". Queue
            // counts pass a status condition string built from the Queue constants. year_month is
            // six digits: four for the year, then two for the month.
            return MakePOSTRequest(
                "/" + Licence.Id + "/instance/register/" + (string.IsNullOrEmpty(instanceId) ? Licence.InstanceId : instanceId),
                new Dictionary<string, string>()
                {
                    { "auctions_number_total", ((ItemTable)db.GetTable("item")).CountAll().ToString() },
                    { "auctions_number_linked", ((ItemTable)db.GetTable("item")).GetLinkedCount().ToString() },
                    { "orders_number_total", ((FormTable)db.GetTable("form")).GetAllCount().ToString() },
                    { "orders_number_exported", ((FormTable)db.GetTable("form")).GetExportedCount().ToString() },
                    { "orders_number_finished", ((FormTable)db.GetTable("form")).GetFinishedCount().ToString() },
                    { "orders_number_canceled", ((FormTable)db.GetTable("form")).GetCanceledCount().ToString() },
                    { "account_login", String.Join(",", (IEnumerable<string>)((AccountTable)db.GetTable("account")).GetNames()) },
                    { "couriers_number", ((CourierTable)db.GetTable("courier")).CountAll().ToString() },
                    { "queue_new_number", ((QueueTable)db.GetTable("queue")).Count(new List<string>() { "status = '" + Queue.STATUS_NEW + "'" }).ToString()},
                    { "queue_proceed_number", ((QueueTable)db.GetTable("queue")).Count(new List<string>() { "status = '" + Queue.STATUS_PROCEED + "'" }).ToString()},
                    { "queue_error_number", ((QueueTable)db.GetTable("queue")).Count(new List<string>() { "status = '" + Queue.STATUS_ERROR + "'" }).ToString()},
                    { "year_month", Utils.Now().ToString("yyyyMM") }
                },
	            2000
            );
        }

        public static APIResult UnregisterInstance(string instanceId = "")
        {
            if (string.IsNullOrEmpty(Licence.Id))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            // Same instance-id choice as RegisterInstance, but sent as a GET with no payload.
            return MakeGETRequest("/" + Licence.Id + "/instance/unregister/" + (string.IsNullOrEmpty(instanceId) ? Licence.InstanceId : instanceId));
        }

        public static APIResult RenewLicence(string licenceId = "")
        {
            if (string.IsNullOrEmpty(Licence.Id))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            // A loaded licence id is required even when licenceId is given; the argument only
            // replaces the id in the path.
            return MakeGETRequest("/" + (string.IsNullOrEmpty(licenceId) ? Licence.Id : licenceId) + "/licence/renew");
        }

        public static APIResult GetLicenceFile(string licenceId = "")
        {
            // Passes when either id is present, so a file can be fetched by explicit id before
            // Licence.Id is set. Config.LoadLicence calls this with no argument.
            if (string.IsNullOrEmpty(Licence.Id) && string.IsNullOrEmpty(licenceId))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            return MakeGETRequest("/" + (string.IsNullOrEmpty(licenceId) ? Licence.Id : licenceId) + "/licence/get-file");
        }

        public static APIResult ReportIssue(string area, DateTime date, string description, string logPath = "", string licenceId = "")
        {
            if (string.IsNullOrEmpty(Licence.Id))
            {
                return new APIResult("LICENCE_NOT_FOUND", "Brak klucza licencji");
            }

            return MakePOSTRequest(
                "/" + (string.IsNullOrEmpty(licenceId) ? Licence.Id : licenceId) + "/issue/report",
                new Dictionary<string, string>()
                {
                    { "area", area },
                    { "date_at", date.ToString("yyyy-MM-dd") },
                    { "description", description },
                    { "instance_id", Licence.InstanceId },
                    { "log", string.IsNullOrEmpty(logPath) || !File.Exists(logPath) ? "" : File.ReadAllText(logPath) }
                },
                2000
            );
        }

        /// <summary>
        /// method is a path appended to URL; the parameterless ApiWebClient gives a 2000 ms request
        /// timeout.
        /// </summary>
        private static APIResult MakeGETRequest(string method)
        {
            try
            {
                string response = null;
                Dictionary<string, string> data;

                try
                {
                    ApiWebClient wc = new ApiWebClient();

                    response = wc.DownloadString(URL + method);
                }
                catch (WebException e)
                {
                    // Connection failures and timeouts become NO_CONNECTION, with the exception
                    // message as Result. The POST helper has no such branches, so there the same
                    // failures fall through to the outer catch as ERROR.
                    if (e.Status == WebExceptionStatus.ConnectFailure)
                    {
                        return new APIResult("NO_CONNECTION", "Brak połączenia z serwerem", e.Message);
                    }
                    if (e.Status == WebExceptionStatus.Timeout)
                    {
                        return new APIResult("NO_CONNECTION", "Brak połączenia z serwerem", e.Message);
                    }
                    // WebExceptions with no response, or with a content type that is not exactly
                    // "application/json", are rethrown into the outer catch and become ERROR. A
                    // value such as "application/json; charset=utf-8" counts as non-matching. A
                    // JSON error body is parsed like a success, so statuses declared by the server
                    // reach the caller.
                    if (e.Response == null)
                    {
                        throw e;
                    }

                    if (e.Response.ContentType != "application/json")
                    {
                        throw e;
                    }

                    response = new StreamReader(e.Response.GetResponseStream()).ReadToEnd().ToString();
                }

                // The body must be a flat JSON object; a nested object or array value makes
                // deserialization throw, which ends in the outer catch.
                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);

                // Only status is required; the missing optional keys are filled in so the
                // four-argument constructor can read every key.
                if (!data.ContainsKey("status"))
                {
                    return new APIResult("ERROR", "Nieprawidłowa odpowiedź z serwera");
                }

                if (!data.ContainsKey("message"))
                {
                    data["message"] = "";
                }

                if (!data.ContainsKey("result"))
                {
                    data["result"] = null;
                }

                if (!data.ContainsKey("result2"))
                {
                    data["result2"] = null;
                }

                return new APIResult(data["status"], data["message"], data["result"], data["result2"]);
            }
            catch(Exception e)
            {
                // Any other exception, including a rethrown WebException, becomes ERROR with the
                // exception message as Result.
                return new APIResult("ERROR", "Nieoczekiwany błąd podczas komunikacji z serwerem", e.Message);
            }
        }

        /// <summary>
        /// WebClient subclass that sets timeouts on each request it creates; without a constructor
        /// argument the timeout stays at 2000 ms.
        /// </summary>
        private class ApiWebClient : WebClient
        {
            private int Timeout = 2000;

            public ApiWebClient()
            { }

            public ApiWebClient(int timeout)
            : this()
            {
                Timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest w = base.GetWebRequest(address);
                // Timeout covers connecting and getting the response. ReadWriteTimeout is fixed at
                // 5000 ms for stream reads and writes whatever the constructor got. The cast
                // assumes an http or https address.
                w.Timeout = Timeout;
                ((HttpWebRequest)w).ReadWriteTimeout = 5000;
                return w;
            }
        }

        /// <summary>
        /// Sends data as a form-encoded POST through UploadValues and decodes the reply bytes as
        /// UTF-8; timeout goes to ApiWebClient.
        /// </summary>
        private static APIResult MakePOSTRequest(string method, Dictionary<string, string> data, int timeout = 2000)
        {
            try
            {
                string response = null;
                Dictionary<string, string> output;

                try
                {
                    WebClient client = new ApiWebClient(timeout);

                    System.Collections.Specialized.NameValueCollection formData = new System.Collections.Specialized.NameValueCollection();

                    foreach (string key in data.Keys)
                    {
                        formData.Add(key, data[key]);
                    }

                    response = System.Text.Encoding.UTF8.GetString(client.UploadValues(URL + method, "POST", formData));
                }
                catch (WebException e)
                {
                    // There is no connection-failure or timeout branch here; those exceptions have
                    // no response and end up as ERROR through the outer catch.
                    if (e.Response == null)
                    {
                        throw e;
                    }

                    if (e.Response.ContentType != "application/json")
                    {
                        throw e;
                    }

                    response = new StreamReader(e.Response.GetResponseStream()).ReadToEnd().ToString();
                }

                // Response handling from here on matches MakeGETRequest: status is required and
                // the other keys default.
                output = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);

                if (!output.ContainsKey("status"))
                {
                    return new APIResult("ERROR", "Nieprawidłowa odpowiedź z serwera");
                }

                if (!output.ContainsKey("message"))
                {
                    output["message"] = "";
                }

                if (!output.ContainsKey("result"))
                {
                    output["result"] = null;
                }

                if (!output.ContainsKey("result2"))
                {
                    output["result2"] = null;
                }

                return new APIResult(output["status"], output["message"], output["result"], output["result2"]);
            }
            catch(Exception e)
            {
                return new APIResult("ERROR", "Nieoczekiwany błąd podczas komunikacji z serwerem", e.Message);
            }
        }
    }
}
