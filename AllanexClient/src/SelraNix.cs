/*
 * Manages the client's backend session and its access to one Azure blob container. Login,
 * CheckSession and GetValidSession share one static SessionInfo, and every authenticated REST
 * request sends its session_token as a header. GetSASKey uses a valid session to fetch a blob SAS
 * token and caches it. FileDelete, FileExist, DownloadFile and UploadFile turn that token into
 * container credentials. Downloads and uploads keep running after their methods return and report
 * through static flags that callers poll. SetAllanexCredidentials must run first, because without
 * a set account GetValidSession returns false and the calls that depend on it fail early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System.Net;
using RestSharp;
using RestSharp.Deserializers;
using System.Windows.Forms;

namespace Allanex.Client
{
    public partial class SelraNix
    {
        #region Variables for Access and Firstuse

        /// <summary>
        /// Handed as is to LargeFileUploaderUtils.UploadAsync each time UploadFile starts an
        /// upload.
        /// </summary>
        public static string UploadStatus;

        // ALLANEX_BACKEND_URL points the client at another backend, e.g. a local one.
        public static string BaseAddress = Environment.GetEnvironmentVariable("ALLANEX_BACKEND_URL") ?? "https://api.example/";
        /// <summary>
        /// Sent as the X-Blson-AppKey header on every request except the two password-reset calls.
        /// </summary>
        internal const string DefaultApp = "YOUR_APP_KEY";
        private const string APIKey = "YOUR_API_KEY";
        /// <summary>
        /// Each request method puts a new RestClient here before use, so the value only matters
        /// within one call.
        /// </summary>
        private static RestClient Client;

        #endregion

        #region Variables for Upload/Download

        /// <summary>
        /// All file operations address this blob container, and ALLANEX_BLOB_CONTAINER_URI
        /// overrides the built-in value. Blob names passed to the file methods are relative to it.
        /// </summary>
        public static Uri central_containerUri = new Uri(Environment.GetEnvironmentVariable("ALLANEX_BLOB_CONTAINER_URI") ?? string.Format("https://{0}.blob.core.windows.net/central", "examplestorageaccount"));
        /// <summary>
        /// Cached blob SAS token and its expiry text. An empty expiry fails to parse in GetSASKey,
        /// which forces a new fetch. SetAllanexCredidentials empties both to drop the cache.
        /// </summary>
        public static string Current_SAS_Key = string.Empty;
        public static string Current_SAS_Expiry = string.Empty;

        /// <summary>
        /// While true, UploadFile starts nothing. UploadFile sets it back to false only when the
        /// key fetch fails or starting the upload throws.
        /// </summary>
        public static bool uploadinprogress = false;
        public static bool newuploadstatus = false;
        public static bool UploadSuccessfull = false;

        /// <summary>
        /// Callers of DownloadFile poll these flags. downloadinprogress stays true from the start
        /// of a download until its task ends, and downloadsuccessfull then tells whether it ran to
        /// completion. A DownloadFile call made while a download is running returns -1.
        /// </summary>
        public static bool downloadinprogress = false;
        public static bool downloadsuccessfull = false;

        #endregion

        #region Functions for Upload/Download

        /// <summary>
        /// Returns the cached blob SAS token while more than 20 minutes of it remain; otherwise it
        /// makes sure a session exists and asks the backend for a new one. For example, an expiry
        /// 30 minutes ahead returns the cache, and one 15 minutes ahead fetches. An empty string
        /// means there is no valid session or the backend did not answer OK.
        /// </summary>
        public static string GetSASKey()
        {
            // Stays 0 when the expiry text is empty or cannot be parsed, which falls below the
            // threshold and forces a refresh.
            double restminutes = 0;
            try
            {
                // The expiry is parsed as a round-trip timestamp and compared with the current UTC
                // time.
                restminutes = (DateTime.Parse(Current_SAS_Expiry, null, System.Globalization.DateTimeStyles.RoundtripKind) - DateTime.Now.ToUniversalTime()).TotalMinutes;
            }
            catch { }
            if (restminutes > 20) return Current_SAS_Key;

            // A session is needed only to request a new token; the cached token above is returned
            // without any session check.
            if (!GetValidSession()) return string.Empty;

            Client = new RestClient(BaseAddress);
            // The session token authorizes the request, and the answer's sas and Expiry fields
            // fill a SASKey.
            IRestRequest sas_request = new RestRequest("api/library/get_upload_download_SAS_key", Method.GET)
                    .AddHeader("X-Blson-AppKey", SelraNix.DefaultApp)
                    .AddHeader("Accept", "application/json")
                    .AddHeader("X-Blson-SessionID", SelraNix.SessionInfo.session_token);

            sas_request.RequestFormat = DataFormat.Json;
            IRestResponse<SASKey> sasResponseInfo = Client.Execute<SASKey>(sas_request);

            // Only an OK answer updates the cache; any other status leaves the old key and expiry
            // in place and returns empty.
            if (sasResponseInfo.StatusCode == HttpStatusCode.OK)
            {
                Current_SAS_Key = sasResponseInfo.Data.SasToken;
                Current_SAS_Expiry = sasResponseInfo.Data.Expiry;
                return sasResponseInfo.Data.SasToken;
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes the named blob if it is present. Returns false both when no SAS token is
        /// available and when the blob did not exist. Storage errors other than a missing blob are
        /// not caught here.
        /// </summary>
        public static bool FileDelete(string file)
        {
            string sasKey = GetSASKey();
            if (sasKey == string.Empty) return false;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudBlobContainer container = new CloudBlobContainer(central_containerUri, sasCredential);
            CloudBlockBlob blockBlob;

            // Here we retrieve a blob reference and delete it
            blockBlob = container.GetBlockBlobReference(file);
            return blockBlob.DeleteIfExists();
        }

        /// <summary>
        /// Returns true only when a SAS token is available and the blob exists, so false does not
        /// tell a missing blob apart from a missing session.
        /// </summary>
        public static bool FileExist(string file)
        {
            string sasKey = GetSASKey();
            if (sasKey == string.Empty) return false;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudBlobContainer container = new CloudBlobContainer(central_containerUri, sasCredential);
            CloudBlockBlob blockBlob;

            blockBlob = container.GetBlockBlobReference(file);
            return blockBlob.Exists();
        }

        /// <summary>
        /// Writes the blob to fullpath, creating or overwriting the local file.
        /// </summary>
        public static async Task DownloadBlobAsync(CloudBlockBlob blockBlob, string file, string fullpath)
        {
            await blockBlob.DownloadToFileAsync(fullpath, FileMode.Create);
        }

        /// <summary>
        /// Starts a background download of a blob to fullpath and at once returns the blob's length
        /// in bytes. -1 means no session, no such blob, a download already running, or an exception
        /// while starting. Completion shows only in downloadinprogress and downloadsuccessfull.
        /// </summary>
        public static long DownloadFile(string file, string fullpath)
        {
            string sasKey = GetSASKey();
            if (sasKey == string.Empty) { Console.WriteLine("Session Expired"); return -1; }
            try
            {
                StorageCredentials sasCredential = new StorageCredentials(sasKey);
                CloudBlobContainer container = new CloudBlobContainer(central_containerUri, sasCredential);
                CloudBlockBlob blockBlob;
                blockBlob = container.GetBlockBlobReference(file);

                // The downloadinprogress check allows only one download at a time across all
                // callers.
                if (blockBlob.Exists() && !downloadinprogress)
                {
                    long fileByteLength = blockBlob.Properties.Length;
                    // Set before the download starts, so a download that ends at once still
                    // leaves the flags as the continuation sets them.
                    downloadinprogress = true;
                    downloadsuccessfull = false;
                    // The returned task is not awaited. The continuation runs whether the task
                    // completed, faulted or was canceled, and only RanToCompletion counts as
                    // success.
                    DownloadBlobAsync(blockBlob, file, fullpath).ContinueWith(t =>
                    {
                        downloadinprogress = false;
                        downloadsuccessfull = t.Status == TaskStatus.RanToCompletion;
                    });
                    // Returned as soon as the download starts, so the file at fullpath may still
                    // be incomplete.
                    return fileByteLength;
                }
                else return -1;
            }
            catch
            {
                // An exception while starting clears both flags so a later call is not blocked.
                downloadinprogress = false;
                downloadsuccessfull = false;
                return -1;
            }
        }

        /// <summary>
        /// Starts an upload of a local file to the container when none is running, using a cached
        /// or freshly fetched SAS token. It returns without waiting, and nothing returned by
        /// UploadAsync is kept here.
        /// </summary>
        public static void UploadFile(string file)
        {
            // Retrieve the credentials and initialize SharedAccessSignature for the container.
            string sasKey = GetSASKey();

            // Without a token nothing starts and uploadinprogress is set to false.
            if (sasKey == string.Empty) { uploadinprogress = false; return; };
            
            StorageCredentials sasCredential = new StorageCredentials(sasKey);

            try
            {
                if (!uploadinprogress)
                {
                    LargeFileUploaderUtils.UseStringForLogging();
                    // Raised before the call so that later UploadFile calls are blocked even if
                    // UploadAsync returns at once.
                    uploadinprogress = true;
                    LargeFileUploaderUtils.UploadAsync(file, central_containerUri, sasCredential, UploadStatus, 2);
                }
            }
            catch (Exception e) 
            { 
                // A synchronous exception from starting the upload clears the flag so a later call
                // can try again.
                uploadinprogress = false; 
            }
        }

        #endregion

        #region Variables for Authentification and Access

        /// <summary>
        /// Response shape of the blob SAS endpoint. The JSON field sas maps to SasToken through
        /// DeserializeAs, and Expiry keeps the timestamp as text for GetSASKey to parse.
        /// </summary>
        public class SASKey
        {
            public SASKey() { }
            [DeserializeAs(Name = "sas")]
            public string SasToken { get; set; }
            public string Expiry { get; set; }
        }

        /// <summary>
        /// Replaced by each successful Login and set to null by a failed one. Its session_token
        /// becomes the X-Blson-SessionID header, and its lastlogin drives the 15-minute shortcut in
        /// GetValidSession.
        /// </summary>
        public static Session SessionInfo
        {
            get;
            set;
        }

        public static string AllanexTransactionMessage
        {
            get;
            set;
        }

        #endregion

        #region Functions for User Credentials 

        /// <summary>
        /// Asks the backend to start a password reset for the address. It needs no session or app
        /// key and returns true only on an OK answer.
        /// </summary>
        public static bool ResetPassword(string useremail)
        {
            Client = new RestClient(BaseAddress);
            RestRequest userreq = new RestRequest("user/request_reset", Method.POST);

            userreset myresetmsg = new userreset();
            myresetmsg.email = useremail;
            userreq.RequestFormat = DataFormat.Json;
            userreq.AddBody(myresetmsg);

            IRestResponse response = Client.Execute(userreq);
            if (response.StatusCode == HttpStatusCode.OK) return true;
            else return false;
        }

        /// <summary>
        /// Sends the e-mail, the reset code and the new password. Returns "OK" on success,
        /// otherwise the server's errorMessage text or a fixed fallback, so callers compare the
        /// result with "OK".
        /// </summary>
        public static string ConfirmUserPW(string useremail, string code, string pw)
        {
            Client = new RestClient(BaseAddress);
            RestRequest userreq = new RestRequest("user/reset", Method.POST);

            userreq.AddHeader("Accept", "application/json");
            userconfirm mymessage = new userconfirm();
            mymessage.email = useremail;
            mymessage.code = code;
            mymessage.new_password = pw;
            userreq.RequestFormat = DataFormat.Json;
            userreq.AddBody(mymessage);

            IRestResponse response = Client.Execute(userreq);
            // Only OK counts as success; every other status goes to the error-text path.
            if (response.StatusCode == HttpStatusCode.OK) return "OK";
            else
            {
                try
                {
                    // The error body is a JSON object such as {"errorMessage":"..."}. A body that is
                    // not JSON or has no errorMessage throws and gives the fixed message below.
                    return Newtonsoft.Json.Linq.JObject.Parse(response.Content)["errorMessage"].ToString();
                }
                catch
                {
                    return "UNKNOWN HTML ERROR - CALL SUPPORT";
                }
            }
        }
        #endregion

        #region eMail Functions


        /// <summary>
        /// With sendsingle, every address is sent in its own request, reusing one single-entry
        /// list, and the result is true only when every request succeeded.
        /// </summary>
        public static bool InfoEMail(List<string> ToEMails, string BodyText, string subject, bool sendsingle = false)
        {
            // Without sendsingle, all addresses go in one request.
            if (!sendsingle) return SendEMail(ToEMails, BodyText, subject);
            else
            {
                List<string> singles = new List<string>();
                // Starts false for an empty list, so sending to nobody reports failure.
                bool allSent = ToEMails.Count > 0;
                foreach(string email in ToEMails)
                {
                    singles.Clear();
                    singles.Add(email);
                    // SendEMail comes first in the && so it runs for every address even after a
                    // failure; with allSent first, one failure would skip all remaining sends.
                    allSent=  SendEMail(singles, BodyText, subject) && allSent;
                }
                return allSent;
            }
        }

        /// <summary>
        /// Posts one message to all recipients with the HTML body and a derived plain-text body.
        /// Needs a valid session and returns true only on an OK answer.
        /// </summary>
        private static bool SendEMail(List<string> ToEMails, string BodyText, string subject)
        {
            if (!SelraNix.GetValidSession()) return false;
            string recipients;
            RestRequest emailreq;

            // Tags are removed by a non-greedy match, so "<p>Hi <b>Bo</b></p>" becomes "Hi Bo".
            // The dot does not match line breaks, so a tag split across lines stays in the text.
            string plainText = System.Text.RegularExpressions.Regex.Replace(BodyText, "<.*?>", String.Empty).Trim();
            // Each CRLF, lone CR or lone LF then becomes </br>, so "a\r\nb" gives "a</br>b" in
            // text_content.
            string textContent = System.Text.RegularExpressions.Regex.Replace(plainText, @"\r\n?|\n", "</br>");

            Client = new RestClient(BaseAddress);
            emailreq = new RestRequest("api/support/send_info", Method.POST);

            emailreq.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
            emailreq.AddHeader("X-Blson-SessionID", SelraNix.SessionInfo.session_token);
            emailreq.AddHeader("Accept", "application/json");

            // The JSON body is built by hand, and JsonConvert.ToString quotes and escapes each
            // value.
            recipients = "{\"recipients\": [";
            int remaining = ToEMails.Count;
            foreach (string email in ToEMails)
            {
                recipients += Newtonsoft.Json.JsonConvert.ToString(email);
                // Pre-decrement: with three addresses, remaining goes 2, 1, 0, so commas follow
                // only the first two.
                if(--remaining>0) recipients += ",";
            }

            // html_content carries BodyText unchanged, and text_content carries the stripped
            // version.
            recipients+= "],\"subject\": " + Newtonsoft.Json.JsonConvert.ToString(subject) + ", \"html_content\":" + Newtonsoft.Json.JsonConvert.ToString(BodyText) + ", \"text_content\":" + Newtonsoft.Json.JsonConvert.ToString(textContent) + "}";
            emailreq.AddParameter("application/json", recipients , ParameterType.RequestBody);

            IRestResponse emailsent = Client.Execute(emailreq);
            if (emailsent.StatusCode == HttpStatusCode.OK) return true;

            return false;
        }


        #endregion

        #region PW+eMail Handling 
        /// <summary>
        /// A changed e-mail or password, or credentials set again after Logout, invalidates the
        /// session and both cached SAS keys, so the next request logs in with the new credentials.
        /// </summary>
        public static void SetAllanexCredidentials(string email, string pw)
        {
            // The old values are kept to decide below whether the current session must be dropped.
            string oldemail = AllanexAccount.email;
            string oldpw = AllanexAccount.password;
            bool wasset = account_is_set;

            AllanexAccount.email = email;
            AllanexAccount.password = pw;
            account_is_set = true;


            // Unchanged credentials on an account that is already set keep the current session.
            if ((oldemail != email) || (oldpw != pw) || !wasset)
            {
                if (SessionInfo != null)
                {
                    // A lastlogin one day back defeats the 15-minute shortcut in GetValidSession,
                    // and the emptied token is what CheckSession then sends.
                    SessionInfo.lastlogin = DateTime.Now.AddDays(-1);
                    SessionInfo.session_id = string.Empty;
                    SessionInfo.session_token = string.Empty;
                    // Emptied expiries fail to parse in GetSASKey and GetTableSASKey, so both
                    // fetch new tokens.
                    Current_TableSAS_Key = string.Empty;
                    Current_TableSAS_Expiry = string.Empty;
                    Current_SAS_Expiry = string.Empty;
                    Current_SAS_Key = string.Empty;
                }
            }
        }

        /// <summary>
        /// Looks up a user by exact e-mail through a filter query and returns the role id. Returns
        /// -1 on a non-OK answer or when the returned e-mail differs from the one asked for. It
        /// sends the current session token, so SessionInfo must be set.
        /// </summary>
        public static int GetUserRoleID(string UserEMail)
        {
            Client = new RestClient(BaseAddress);
            RestRequest userreq = new RestRequest("api/users/get_user_by_email", Method.GET);

            // Backslashes are doubled before quotes are escaped so the added escapes are not
            // doubled again: a"b\ becomes a\"b\\ inside the JSON string. A null address is sent as
            // empty.
            string escapedEmail = (UserEMail ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            userreq.AddParameter("q", "{\"filters\":[{\"name\":\"email\",\"op\":\"eq\",\"val\":\"" + escapedEmail + "\"}]}");
            userreq.AddParameter("single", "true");

            userreq.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
            userreq.AddHeader("X-Blson-SessionID", SessionInfo.session_token);
            userreq.AddHeader("Accept", "application/json");

            userreq.RequestFormat = DataFormat.Json;
            IRestResponse response = Client.Execute(userreq);
            // An error answer, such as for an unknown user, holds no objects to read.
            if (response.StatusCode != HttpStatusCode.OK) return -1;

            dynamic roleresponse = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(response.Content);
            // Only the first returned object is read, and its role id sits in the first element of
            // the array under the key "true".
            string foundEmail = roleresponse["objects"][0]["email"];
            int roleid = roleresponse["objects"][0]["true"][0]["role_id"];

            // The e-mail comparison is ordinal and case-sensitive, so a stored address in
            // different case gives -1.
            if ((response.StatusCode == HttpStatusCode.OK) && (foundEmail == UserEMail)) return roleid;
            else return -1;
        }

        /// <summary>
        /// Returns true when a usable session exists. It tries, in order, a login less than 15
        /// minutes old, a server check of the current token, and a fresh login with the stored
        /// account. After a fresh login it also looks up and stores the user's role. GetSASKey,
        /// GetTableSASKey and SendEMail call it first.
        /// </summary>
        public static bool GetValidSession()
        {
            if (account_is_set == false) return false;

            string username = AllanexAccount.email;
            string password = AllanexAccount.password;

            if (SessionInfo != null)
            {
                // lastlogin is set only by Login and pushed back by SetAllanexCredidentials, so
                // after 15 minutes each call asks the server through CheckSession until the next
                // login.
                if ((DateTime.Now - SessionInfo.lastlogin).TotalMinutes < 15) return true;
                // A confirmed token keeps the session without a new login or role lookup.
                if (CheckSession(SessionInfo.session_token)) return true;
            }

            if (Login(username, password))
            {
                // SessionInfo is the object Login just stored, so the role lands on the new
                // session.
                int role = GetUserRoleID(SessionInfo.email);
                SessionInfo.role_allanex_id = role;
                // Ids 1, 4 and 5 map to names. Any other value, including -1 from a failed lookup,
                // becomes Basic with id 1.
                switch (role)
                {
                    case 1:
                        SessionInfo.role_allanex = "Basic";
                        break;
                    case 4:
                        SessionInfo.role_allanex = "Admin";
                        break;
                    case 5:
                        SessionInfo.role_allanex = "Alumni";
                        break;
                    default:
                        SessionInfo.role_allanex = "Basic";
                        SessionInfo.role_allanex_id = 1;
                        break;
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Asks the server whether sessionID is still valid and, if so, stores the token it
        /// returns. It writes into SessionInfo, so it must not run while SessionInfo is null;
        /// GetValidSession calls it only after a null check.
        /// </summary>
        public static bool CheckSession(string sessionID)
        {
            Client = new RestClient(BaseAddress);
            RestRequest request = new RestRequest("user", Method.GET);
            request.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
            request.AddHeader("X-Blson-SessionID", sessionID);
            request.AddHeader("Accept", "application/json");

            request.RequestFormat = DataFormat.Json;
            IRestResponse<Session> sessionResponse = Client.Execute<Session>(request);

            if (sessionResponse.StatusCode == HttpStatusCode.OK)
            {
                SessionInfo.session_token = sessionResponse.Data.session_token;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears account_is_set at once, before any network work, so GetValidSession fails from
        /// this point on. The server-side logout then runs on the thread pool. The task yields true
        /// only on an OK answer, and any exception, including a missing session, gives false.
        /// </summary>
        public static Task<bool> Logout()
        {
            account_is_set = false;

            return Task.Run(() =>
            {
                try
                {
                    Client = new RestClient(BaseAddress);
                    RestRequest request = new RestRequest("user", Method.DELETE);
                    request.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
                    request.AddHeader("X-Blson-SessionID", SessionInfo.session_token);
                    request.AddHeader("Accept", "application/json");

                    request.RequestFormat = DataFormat.Json;
                    IRestResponse response = Client.Execute(request);

                    if (response.StatusCode == HttpStatusCode.OK) return true;
                    return false;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Posts the credentials with remember_me false. On an OK answer the response becomes the
        /// new SessionInfo with lastlogin set to now. A non-OK answer clears SessionInfo and
        /// connected, while an exception returns false and leaves both unchanged.
        /// </summary>
        public static bool Login(string email, string pw)
        {
            try
            {
                Client = new RestClient(BaseAddress);
                RestRequest request = new RestRequest("user", Method.POST);
                request.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
                request.AddHeader("Accept", "application/json");
                request.RequestFormat = DataFormat.Json;

                var loginInfo = new CredentialDescriptor()
                {
                    email = email,
                    password = pw,
                    remember_me = false
                };

                request.AddBody(loginInfo);
                IRestResponse<Session> sessionResponse = Client.Execute<Session>(request);

                if (sessionResponse.StatusCode == HttpStatusCode.OK)
                {
                    connected = true;
                    SessionInfo = sessionResponse.Data;
                    SessionInfo.lastlogin = DateTime.Now;
                    return true;
                }
                else
                {
                    connected = false;
                    SessionInfo = null;
                    return false;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }
        #endregion
    }
}
