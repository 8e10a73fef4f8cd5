/*
 * Stores library records in one Azure table and reads them back, using a SAS token that
 * GetTableSASKey caches and renews through SelraNix's session code. Each library is kept as an
 * owner row, a summary row and one share row per recipient, and the read methods find rows by
 * partition plus a row-key prefix range. The writers first remove the share rows named in the
 * owner row's sharedwith list, then rewrite owner, summary and share rows with InsertOrReplace.
 * Cleanup can therefore find share rows only while the owner row lists them, and deletion goes
 * share rows, then summary row, then owner row.
 */
using Allanex.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using RestSharp.Deserializers;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Auth;
using System.Net;
using System.Windows.Forms;
using sharedlibinfoT = Allanex.Client.sharedlibinfoR;

namespace Allanex.Client
{
    public partial class SelraNix
    {

        #region Variable for access to Azure library database
        /// <summary>
        /// All library rows live in the table noggletable under three key layouts. The owner row
        /// uses the owner id and "0ZZZ" plus the name. The summary row uses "999999999999" and
        /// owner id plus "|" plus the name. Each recipient gets a share row with their e-mail and
        /// "fenridor" plus the name plus "|" plus the owner id. Table keys may not hold '#', '/',
        /// '\' or '?', so "|" joins the parts.
        /// </summary>
        public static Uri central_tableUri = new Uri(Environment.GetEnvironmentVariable("ALLANEX_TABLE_URI") ?? string.Format("https://{0}.table.core.windows.net/central", "examplestorageaccount"));
        /// <summary>
        /// Cached table SAS token and expiry. They follow the same rules as the blob pair, with a
        /// longer reuse window in GetTableSASKey.
        /// </summary>
        public static string Current_TableSAS_Key = string.Empty;
        public static string Current_TableSAS_Expiry = string.Empty;
        #endregion

        #region Main Account STUFF
        /// <summary>
        /// The credentials GetValidSession logs in with, filled by SetAllanexCredidentials.
        /// </summary>
        internal static CredentialDescriptor AllanexAccount = new CredentialDescriptor();
        /// <summary>
        /// False until credentials are set and again after Logout. While false, GetValidSession
        /// refuses without contacting the server.
        /// </summary>
        internal static bool account_is_set = false;
        /// <summary>
        /// Login sets it from the answer status and leaves it unchanged when it throws.
        /// </summary>
        public static bool connected = false;
        #endregion

        #region SASTable Key function

        /// <summary>
        /// Same flow as GetSASKey against the table endpoint, but the cached token is reused only
        /// while more than 90 minutes remain. An expiry 100 minutes ahead returns the cache, and
        /// one 60 minutes ahead fetches. An empty string means no session or a non-OK answer.
        /// </summary>
        public static string GetTableSASKey()
        {
            double restminutes = 0;
            try
            {
                restminutes = (DateTime.Parse(Current_TableSAS_Expiry, null, System.Globalization.DateTimeStyles.RoundtripKind) - DateTime.Now.ToUniversalTime()).TotalMinutes;
            }
            catch { }
            if (restminutes > 90) return Current_TableSAS_Key;

            if (!GetValidSession()) return string.Empty;

            Client = new RestClient(BaseAddress);
            IRestRequest sas_request = new RestRequest("api/library/get_table_SAS_key", Method.GET)
                    .AddHeader("X-Blson-AppKey", SelraNix.DefaultApp)
                    .AddHeader("Accept", "application/json")
                    .AddHeader("X-Blson-SessionID", SelraNix.SessionInfo.session_token);

            sas_request.RequestFormat = DataFormat.Json;
            IRestResponse<SASTableKey> sasResponseInfo = Client.Execute<SASTableKey>(sas_request);

            if (sasResponseInfo.StatusCode == HttpStatusCode.OK)
            {
                Current_TableSAS_Key = sasResponseInfo.Data.SasToken;
                Current_TableSAS_Expiry = sasResponseInfo.Data.Expiry;
                return sasResponseInfo.Data.SasToken;
            }
            return string.Empty;
        }

        /// <summary>
        /// Response of the table SAS endpoint, shaped like SASKey: sas maps to SasToken and Expiry
        /// stays as text.
        /// </summary>
        public class SASTableKey
        {
            public SASTableKey() { }
            [DeserializeAs(Name = "sas")]
            public string SasToken { get; set; }
            public string Expiry { get; set; }
        }

        #endregion


        #region Shared Libs

        //Read all libraries from the table that are shared with the given user
        public static List<sharedlibinfoT> GetSharedLibrariesT(string uemail)
        {
            // Null means no table token, so callers must tell null (failure) apart from an empty
            // list (no shares).
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return null;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");

            string rowKeyPrefix = "fenridor";
            // Share rows live in the recipient's partition, so the user's e-mail is the partition
            // key here.
            string partitionKey = uemail;

            // Builds an exclusive upper bound for a prefix range by raising the last character by
            // one. "fenridor" gives "fenridos", so RowKey >= "fenridor" and < "fenridos" selects
            // exactly the keys starting with "fenridor".
            int incrementPosition = rowKeyPrefix.Length - 1;
            char incrementedChar = (char)(rowKeyPrefix[incrementPosition] + 1);
            string nextString = rowKeyPrefix.Substring(0, incrementPosition) + incrementedChar;

            string filterString = TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("RowKey",QueryComparisons.GreaterThanOrEqual, rowKeyPrefix),
                TableOperators.And,
                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThan, nextString));

            // The partition condition is ANDed around the range, so the query reads a single
            // partition with a row-key range.
            filterString = TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey),
                TableOperators.And,
                filterString);

            TableQuery<sharedlibinfoT> partitionQuery = new TableQuery<sharedlibinfoT>().Where(filterString);
            
            try
            {
                List<sharedlibinfoT> libraries = table.ExecuteQuery(partitionQuery).ToList();
                if(libraries != null)SessionInfo.availableshared_library_count = libraries.Count;
                return libraries;
            }
            catch (Exception e)
            {
                // Any query failure is shown to the user in a message box and reported as null.
                MessageBox.Show("Failure getting companies from API: " + e.Message);
                return null;
            }
        }

        //Read all libraries from the table that are owned by the given user
        public static List<sharedlibinfoT> GetOwnedLibrariesT(string uemail)
        {
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return null;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");
            
            // Owner rows live in the owner's partition under this prefix. Raising the last
            // character turns "0ZZZ" into "0ZZ[", since '[' follows 'Z', so the range holds every
            // key starting with "0ZZZ". Share rows in the same partition start with "fenridor" and
            // fall outside it.
            string rowKeyPrefix = "0ZZZ";
            string partitionKey = uemail;

            int incrementPosition = rowKeyPrefix.Length - 1;
            char incrementedChar = (char)(rowKeyPrefix[incrementPosition] + 1);
            string nextString = rowKeyPrefix.Substring(0, incrementPosition) + incrementedChar;

            string filterString = TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("RowKey",QueryComparisons.GreaterThanOrEqual, rowKeyPrefix),
                TableOperators.And,
                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThan, nextString));

            filterString = TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey),
                TableOperators.And,
                filterString);

            TableQuery<sharedlibinfoT> partitionQuery = new TableQuery<sharedlibinfoT>().Where(filterString);
            
            try
            {
                List<sharedlibinfoT> libraries = table.ExecuteQuery(partitionQuery).ToList();
                if(libraries != null)SessionInfo.owned_library_count = libraries.Count;
                return libraries;
            }
            catch (Exception e)
            {
                // As in GetSharedLibrariesT, a failure shows a message box and returns null.
                MessageBox.Show("Failure getting Owned Liobraries from API: " + e.Message);
                return null;
            }
        }


        //Read A specific Library Info
        public static sharedlibinfoT GetLibraryInfoT(string libname, string ownerid)
        {
            // Point lookup of a single owner row. Null means no token, no such row, or any storage
            // error, and callers cannot tell these apart.
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return null;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");
            
            // Same key layout as the owner row written by InsertOrUpdateLibraryT.
            string rowKey = "0ZZZ" + libname;
            string partitionKey = ownerid;

            TableOperation retrieveOperation = TableOperation.Retrieve<sharedlibinfoT>(partitionKey, rowKey);

            TableResult retrievedResult;
            try
            {
                retrievedResult = table.Execute(retrieveOperation);

                if (retrievedResult.Result != null) return (sharedlibinfoT)retrievedResult.Result;
                else return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the share rows of the previous recipients, writes the owner row, then the summary
        /// row, then replaces the share rows. Returns false at the first failed owner or summary
        /// write, leaving earlier writes in place. ownerID defaults to the logged-in user.
        /// </summary>
        public static bool InsertOrUpdateLibraryT(Dictionary<string,string>LibInfos, List<string> sharedwith_UserEmails, string ownerID=null, bool autoinvite = false)
        {
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return false;
            TableResult retrievedResult1;
            TableResult retrievedResult2;
            TableResult retrievedResult3;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");

            // Without ownerID, the logged-in user's e-mail becomes the owner partition.
            if (ownerID == null) ownerID = SessionInfo.email;

            sharedlibinfoT myinfo = new sharedlibinfoT();

            // libname is required: the dictionary indexer throws KeyNotFoundException when it is
            // missing. Every other key is optional and leaves its field null.
            myinfo.LibName = LibInfos["libname"];
            string libdescr, libsize, liblastmodified, libnumdocs, libcontactemail, contactname, libdownloadURL,islibteamnetwork, nwsecret;
            string libisprotected;

            LibInfos.TryGetValue("description", out libdescr); myinfo.Description = libdescr;
            LibInfos.TryGetValue("libsize", out libsize); myinfo.LibSize = libsize;
            LibInfos.TryGetValue("liblastmodified", out liblastmodified); myinfo.LastModified = liblastmodified;
            LibInfos.TryGetValue("libnumdocs", out libnumdocs); myinfo.NumDocs = libnumdocs;
            LibInfos.TryGetValue("contactemail", out libcontactemail); myinfo._contactemail = libcontactemail;
            LibInfos.TryGetValue("contactname", out contactname); myinfo._contactname = contactname;
            LibInfos.TryGetValue("downloadurl", out libdownloadURL); myinfo._dlfilename = libdownloadURL;
            // IsProtectedOnServer is true only when platform is exactly "Win"; a missing or
            // different value gives false.
            LibInfos.TryGetValue("platform", out libisprotected); myinfo.IsProtectedOnServer = libisprotected == "Win" ? true : false;
            LibInfos.TryGetValue("isprivate", out islibteamnetwork); myinfo.IsTeamNetworkLib = islibteamnetwork == "Win" ? true : false;
            LibInfos.TryGetValue("network_secret", out nwsecret);myinfo._networksecret = nwsecret;

            myinfo.upload_date = DateTime.Now;
            // Recipients are stored comma-joined, and SharedLibs_DeleteAllEntriesT splits this
            // field on commas to find share rows. An empty list stores an empty string.
            myinfo.sharedwith = String.Join(",", sharedwith_UserEmails);

            // One entity object is reused for every row and only its keys change between writes,
            // so all rows carry the same library fields.
            myinfo.RowKey = "0ZZZ" + myinfo.LibName;
            myinfo.PartitionKey = ownerID;

            //Delete all existing entries of the users the library is shared with. Runs while the owner row
            // still holds the previous sharedwith list, so users no longer included lose their share rows.
            // A new library has no owner row and nothing to delete.
            SharedLibs_DeleteAllEntriesT(LibInfos["libname"], ownerID, false);

            // InsertOrReplace overwrites the whole row, so fields missing from LibInfos are
            // written as null instead of being kept.
            TableOperation insertOp = TableOperation.InsertOrReplace(myinfo);
            try
            {
                retrievedResult1 = table.Execute(insertOp);
                // Only 200 and 204 count as success; any other status and any exception both
                // return false.
                if (retrievedResult1.HttpStatusCode != 204 && retrievedResult1.HttpStatusCode != 200) return false;
            }
            catch
            {
                return false;
            }
            // All summary rows share one partition, so reading that partition lists the libraries
            // of every owner.
            myinfo.PartitionKey = "999999999999";
            myinfo.RowKey = ownerID+"|"+myinfo.LibName;

            insertOp = TableOperation.InsertOrReplace(myinfo);

            try
            {
                retrievedResult2 = table.Execute(insertOp);
                if (retrievedResult2.HttpStatusCode != 204 && retrievedResult2.HttpStatusCode != 200) return false;
            }
            catch
            {
                return false;
            }

            //Write an entry for every user the library is shared with
            foreach (string email in sharedwith_UserEmails)
            {
                // Share rows sit in the recipient's partition so GetSharedLibrariesT finds them by
                // prefix. The "|" plus owner suffix keeps same-named libraries of different owners
                // apart.
                myinfo.RowKey = "fenridor" + myinfo.LibName + "|" + ownerID;
                myinfo.PartitionKey = email;
                TableOperation insertOp2 = TableOperation.InsertOrReplace(myinfo);
                try
                {
                    retrievedResult3 = table.Execute(insertOp2);
                    // A failed share row ends the loop, leaving earlier recipients written and
                    // later ones without rows.
                    if (retrievedResult3.HttpStatusCode != 204 && retrievedResult3.HttpStatusCode != 200) return false;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        //Rewrite the library entries with an updated list of users it is shared with
        public static bool PushUpdatedContactsT(sharedlibinfoT libinfo, List<string>sharedwith_UserEmails)
        {
            // Same write sequence as InsertOrUpdateLibraryT for a library owned by the logged-in
            // user. It keeps every field of libinfo except sharedwith and the keys.
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return false;
            TableResult retrievedResult1;
            TableResult retrievedResult2;
            TableResult retrievedResult3;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");

            // Unlike in InsertOrUpdateLibraryT, a failed cleanup stops here, so the owner row must
            // already exist: SharedLibs_DeleteAllEntriesT returns false when it cannot read it.
            bool success = SharedLibs_DeleteAllEntriesT(libinfo.LibName, SessionInfo.email, false);
            if (success == false) return false;

            // myinfo is the caller's object itself, not a copy, so after the call libinfo holds
            // the new sharedwith and the keys of the last row written.
            sharedlibinfoT myinfo = libinfo;

            myinfo.sharedwith = String.Join(",", sharedwith_UserEmails);

            myinfo.RowKey = "0ZZZ" + myinfo.LibName;
            myinfo.PartitionKey = SessionInfo.email;

            TableOperation insertOp = TableOperation.InsertOrReplace(myinfo);
            try
            {
                retrievedResult1 = table.Execute(insertOp);
                if (retrievedResult1.HttpStatusCode != 204 && retrievedResult1.HttpStatusCode != 200) return false;
            }
            catch
            {
                return false;
            }
            myinfo.PartitionKey = "999999999999";
            myinfo.RowKey = SessionInfo.email+"|"+ myinfo.LibName;

            insertOp = TableOperation.InsertOrReplace(myinfo);

            try
            {
                retrievedResult2 = table.Execute(insertOp);
                if (retrievedResult2.HttpStatusCode != 204 && retrievedResult2.HttpStatusCode != 200) return false;
            }
            catch
            {
                return false;
            }

            //Write an entry for every user the library is shared with
            foreach (string email in sharedwith_UserEmails)
            {
                myinfo.RowKey = "fenridor"+myinfo.LibName + "|" + SessionInfo.email;
                myinfo.PartitionKey = email;
                TableOperation insertOp2 = TableOperation.InsertOrReplace(myinfo);
                try
                {
                    retrievedResult3 = table.Execute(insertOp2);
                    if (retrievedResult3.HttpStatusCode != 204 && retrievedResult3.HttpStatusCode != 200) return false;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Removes each share row listed in the owner row's sharedwith. When rewritesummary is true
        /// it also resets sharedwith to the owner id in both the owner and summary rows. Returns
        /// false when no token or owner row is found or a rewrite fails. Failed share-row deletes
        /// are ignored, so a row that is already gone does not stop the rest.
        /// </summary>
        public static bool SharedLibs_DeleteAllEntriesT(string LibName, string ownerID, bool rewritesummary = true)
        {
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return false;
            // The owner row is the source of the recipient list, so this must run before the owner
            // row is deleted or overwritten.
            sharedlibinfoT updatedsummaryitem = GetLibraryInfoT(LibName, ownerID);
            if (updatedsummaryitem == null) return false;

            DynamicTableEntity rowToDelete;
            TableResult retrievedResult1;
            TableResult retrievedResult2;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");

            // "a,b" gives two deletes. An empty sharedwith splits into one empty entry, giving a
            // single delete attempt whose outcome is ignored.
            List<string> receiverlist = updatedsummaryitem.sharedwith.Split(',').ToList();

            foreach (string partitionKey in receiverlist)
            {
                string rowKey = "fenridor"+updatedsummaryitem.LibName + "|" + ownerID;

                rowToDelete = new DynamicTableEntity(partitionKey, rowKey);
                // ETag "*" makes the delete unconditional, so the share row need not be read
                // first.
                rowToDelete.ETag = "*";
                try
                {
                    table.Execute(TableOperation.Delete(rowToDelete));
                }
                catch { }
            }
            //Reset the summary entries to the owner only
            if (rewritesummary)
            {
                // The retrieved entity still carries the owner row's keys, so the first Replace
                // rewrites the owner row.
                updatedsummaryitem.sharedwith = ownerID;

                updatedsummaryitem.ETag = "*";
                // Replace, unlike InsertOrReplace, fails when the row is missing, and that failure
                // returns false here.
                TableOperation insertOp1 = TableOperation.Replace(updatedsummaryitem);
                try
                {
                    retrievedResult1 = table.Execute(insertOp1);
                    if (retrievedResult1.HttpStatusCode != 204 && retrievedResult1.HttpStatusCode != 200) return false;
                }
                catch
                {
                    return false;
                }
                // Switching keys on the same entity makes the second Replace target the summary
                // row with identical fields.
                updatedsummaryitem.PartitionKey = "999999999999";
                updatedsummaryitem.RowKey = ownerID + "|" + updatedsummaryitem.LibName;

                updatedsummaryitem.ETag = "*";
                TableOperation insertOp2 = TableOperation.Replace(updatedsummaryitem);
                try
                {
                    retrievedResult2 = table.Execute(insertOp2);
                    if (retrievedResult2.HttpStatusCode != 204 && retrievedResult2.HttpStatusCode != 200) return false;
                }
                catch
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Deletes every row of a library: share rows first, because their recipients are read from
        /// the owner row, then the summary row, then the owner row. Returns false when there is no
        /// token or either of the last two deletes throws, including when that row is already
        /// missing.
        /// </summary>
        public static bool Library_DeleteEntryT(string LibName, string ownerID)
        {
            DynamicTableEntity rowToDelete;
            string sasKey = GetTableSASKey();
            if (sasKey == string.Empty) return false;

            bool success = true;
            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            CloudTable table = tableClient.GetTableReference("noggletable");

            // Share rows go first, while the owner row still names them, and the result of this
            // step is not checked.
            SharedLibs_DeleteAllEntriesT(LibName, ownerID, false);

            //Delete the summary entry first
            rowToDelete = new DynamicTableEntity("999999999999", ownerID + "|" + LibName);
            rowToDelete.ETag = "*";

            try
            {
                table.Execute(TableOperation.Delete(rowToDelete));
            }
            catch
            {
                // A failure here still lets the owner-row delete run; success only records it.
                success = false;
            }

            //Delete the owner's entry
            rowToDelete = new DynamicTableEntity(ownerID, "0ZZZ" + LibName);
            rowToDelete.ETag = "*";
            try
            {
                table.Execute(TableOperation.Delete(rowToDelete));
            }
            catch
            {
                success = false;
            }
            return success;
        }
        #endregion
    }
}
