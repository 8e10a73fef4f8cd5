using System.Collections.Generic;
using System.Threading.Tasks;

namespace Allanex.Client
{
    /// <summary>
    /// The awaitable forms the program calls. Each runs its synchronous namesake on the thread pool.
    /// </summary>
    public partial class SelraNix
    {
        public static Task<bool> GetValidSessionAsync()
        {
            return Task.Run(() => GetValidSession());
        }

        public static Task<bool> FileExistAsync(string file)
        {
            return Task.Run(() => FileExist(file));
        }

        public static Task<bool> FileDeleteAsync(string file)
        {
            return Task.Run(() => FileDelete(file));
        }

        public static Task<string> GetPediaSASKeyAsync()
        {
            return Task.Run(() => GetTableSASKey());
        }

        public static Task<List<sharedlibinfoR>> GetSharedLibrariesRAsync(string uemail)
        {
            return Task.Run(() => GetSharedLibrariesT(uemail));
        }

        public static Task<List<sharedlibinfoR>> GetOwnedLibrariesRAsync(string uemail)
        {
            return Task.Run(() => GetOwnedLibrariesT(uemail));
        }

        public static Task<sharedlibinfoR> GetLibraryInfoRAsync(string libname, string ownerid)
        {
            return Task.Run(() => GetLibraryInfoT(libname, ownerid));
        }

        public static Task<bool> InsertOrUpdateLibraryTAsync(Dictionary<string, string> LibInfos, List<string> sharedwith_UserEmails, string ownerID = null, bool autoinvite = false)
        {
            return Task.Run(() => InsertOrUpdateLibraryT(LibInfos, sharedwith_UserEmails, ownerID, autoinvite));
        }

        public static Task<bool> PushUpdatedContactsRAsync(sharedlibinfoR libinfo, List<string> sharedwith_UserEmails)
        {
            return Task.Run(() => PushUpdatedContactsT(libinfo, sharedwith_UserEmails));
        }

        public static Task<bool> Library_DeleteEntryTAsync(string LibName, string ownerID)
        {
            return Task.Run(() => Library_DeleteEntryT(LibName, ownerID));
        }
    }
}
