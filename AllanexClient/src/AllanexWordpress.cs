using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using RestSharp;

namespace Allanex.Client
{
    /// <summary>
    /// Publishes a knowledge map as a post through the backend.
    /// </summary>
    public static class AllanexWordpress
    {
        /// <summary>
        /// Returns the backend's answer, or a text starting with "error" when there is no session
        /// or the post is refused.
        /// </summary>
        public static async Task<string> PostKnowledgeMap(string name, string description, string content, string imageFile, string tags)
        {
            if (!await SelraNix.GetValidSessionAsync()) return "error: no valid session";

            // The picture travels in the JSON body, Base64 encoded, under its file name.
            bool attach = !string.IsNullOrEmpty(imageFile) && File.Exists(imageFile);
            RestRequest postreq = APIFunctions.NewRequest("api/maps/post_knowledge_map", new
            {
                name = name,
                description = description,
                content = content,
                tags = tags,
                image_name = attach ? Path.GetFileName(imageFile) : string.Empty,
                image = attach ? Convert.ToBase64String(File.ReadAllBytes(imageFile)) : string.Empty
            });
            postreq.AddHeader("X-Blson-SessionID", SelraNix.SessionInfo.session_token);

            IRestResponse response = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(postreq);
            if (response.StatusCode == HttpStatusCode.OK) return response.Content;
            return "error: " + (response.ErrorMessage ?? response.StatusDescription);
        }
    }
}
