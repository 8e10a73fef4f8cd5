using System.IO;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace Allanex.Indexing.Index.OneDrive
{
    /// <summary>
    /// Signs the user in to OneDrive and hands out the Graph client; the access token is cached in the library folder.
    /// </summary>
    public static class AuthenticationHelper
    {
        public static string TokenForUser;
        public static string LibFolder;
        static GraphServiceClient graphClient;

        static string TokenCachePath
        {
            get { return Path.Combine(LibFolder ?? string.Empty, "OneDriveTokenCache"); }
        }

        public static async Task<GraphServiceClient> GetAuthenticatedClient()
        {
            if (graphClient == null)
            {
                graphClient = new GraphServiceClient(new DelegateAuthenticationProvider(async (requestMessage) =>
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", await GetTokenForUserAsync());
                }));
            }
            return graphClient;
        }

        public static async Task<string> GetTokenForUserAsync()
        {
            if (TokenForUser == null && System.IO.File.Exists(TokenCachePath))
            {
                TokenForUser = System.IO.File.ReadAllText(TokenCachePath);
            }
            if (TokenForUser == null)
            {
                TokenForUser = await AccountSignIn.AcquireTokenAsync();
                System.IO.File.WriteAllText(TokenCachePath, TokenForUser);
            }
            return TokenForUser;
        }

        public static void SignOut()
        {
            TokenForUser = null;
            graphClient = null;
            if (System.IO.File.Exists(TokenCachePath))
            {
                System.IO.File.Delete(TokenCachePath);
            }
        }
    }
}
