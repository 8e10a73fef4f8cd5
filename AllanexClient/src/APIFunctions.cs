using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using SelraNixAllanexAPI.Models;

namespace Allanex.Client
{
    /// <summary>
    /// The backend's web API beside the session: managed libraries and their search, keyword tags
    /// of a text, and trial activation. The managed calls sign in with e-mail and password.
    /// </summary>
    public static class APIFunctions
    {
        /// <summary>
        /// A POST to the backend with the app key and the body as JSON; the other backend clients
        /// add the session header where a session is needed.
        /// </summary>
        internal static RestRequest NewRequest(string resource, object body)
        {
            RestRequest request = new RestRequest(resource, Method.POST);
            request.AddHeader("X-Blson-AppKey", SelraNix.DefaultApp);
            request.AddHeader("Accept", "application/json");
            request.RequestFormat = DataFormat.Json;
            request.AddJsonBody(body);
            return request;
        }

        public static async Task<IList<MLibrary>> GetManagesLibrariesAsync(string email, string pw)
        {
            IRestResponse response = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(NewRequest("api/managed/libraries", new { email = email, password = pw }));
            if (response.StatusCode != HttpStatusCode.OK) return new List<MLibrary>();
            return JsonConvert.DeserializeObject<List<MLibrary>>(response.Content);
        }

        public static async Task<IAllanexJournalArticles> GetManagedSearchAsync(string library, string query, int limit, string email, string pw)
        {
            IRestResponse response = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(NewRequest("api/managed/search", new { library = library, query = query, limit = limit, email = email, password = pw }));
            if (response.StatusCode != HttpStatusCode.OK) return new IAllanexJournalArticles { Status = response.StatusDescription, Articles = new List<_article>() };
            return JsonConvert.DeserializeObject<IAllanexJournalArticles>(response.Content);
        }

        /// <summary>
        /// The backend's keyword tags for a text, comma separated; empty when it answers otherwise.
        /// </summary>
        public static async Task<string> GetKeywordTagsAsync(string text, CancellationToken cancellationToken)
        {
            IRestResponse response = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(NewRequest("api/keywords/get_tags", new { text = text }), cancellationToken);
            if (response.StatusCode != HttpStatusCode.OK) return string.Empty;
            return response.Content;
        }

        /// <summary>
        /// Returns an empty string when the trial is activated, otherwise the backend's error text.
        /// </summary>
        public static async Task<string> InitTrialActivation(string email)
        {
            IRestResponse response = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(NewRequest("api/users/init_trial", new { email = email }));
            if (response.StatusCode == HttpStatusCode.OK) return string.Empty;
            return string.IsNullOrEmpty(response.Content) ? response.StatusDescription ?? response.ErrorMessage : response.Content;
        }
    }
}
