using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Table;

namespace Allanex.Client
{
    public partial class SelraNix
    {
        #region Shared Pedias
        /// <summary>
        /// Pedia lists live in the table nogglepedia in the layout of the library rows: the owner
        /// row (owner id, "0ZZZ" plus the name) and one share row per recipient (their e-mail,
        /// "fenridor" plus the name plus "|" plus the owner id). The items live in the table
        /// nogglepediaitems, in the partition owner id plus "|" plus the name.
        /// </summary>
        private static CloudTable GetPediaTable(string tablename, string tableSASKey = null)
        {
            string sasKey = tableSASKey ?? GetTableSASKey();
            if (sasKey == string.Empty) return null;

            StorageCredentials sasCredential = new StorageCredentials(sasKey);
            CloudTableClient tableClient = new CloudTableClient(central_tableUri, sasCredential);
            return tableClient.GetTableReference(tablename);
        }

        //Read the owner row of a pedia list, null when it does not exist
        public static Task<AllanexPediaListR> TryGetPediaListInfoR(string PediaName, string ownerID)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepedia");
                if (table == null) return null;
                try
                {
                    return (AllanexPediaListR)table.Execute(TableOperation.Retrieve<AllanexPediaListR>(ownerID, "0ZZZ" + PediaName)).Result;
                }
                catch
                {
                    return null;
                }
            });
        }

        //Read all pedia lists that are shared with the given user
        public static Task<List<AllanexPediaListR>> GetSharedAllanexPediaListsR(string uemail)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepedia");
                if (table == null) return null;

                // The same prefix range as GetSharedLibrariesT: "fenridor" up to "fenridos".
                string filterString = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, uemail),
                    TableOperators.And,
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThanOrEqual, "fenridor"),
                        TableOperators.And,
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThan, "fenridos")));
                try
                {
                    return table.ExecuteQuery(new TableQuery<AllanexPediaListR>().Where(filterString)).ToList();
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Writes the owner row, then replaces the share rows: those of the recipients stored
        /// before are deleted and one is written for every recipient now listed. ownerID defaults
        /// to the logged-in user.
        /// </summary>
        public static Task<bool> InsertOrUpdateAllanexPediaListTAsync(string PediaName, List<string> sharedwith_UserEmails, string ownerID = null, string description = null)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepedia");
                if (table == null) return false;
                if (ownerID == null) ownerID = SessionInfo.email;

                AllanexPediaListR previous = TryGetPediaListInfoR(PediaName, ownerID).Result;

                AllanexPediaListR myinfo = new AllanexPediaListR();
                myinfo.PediaName = PediaName;
                myinfo.PediaOwner = ownerID;
                myinfo.Description = description;
                myinfo.upload_date = DateTime.Now;
                myinfo.sharedwith = String.Join(",", sharedwith_UserEmails);
                myinfo.PartitionKey = ownerID;
                myinfo.RowKey = "0ZZZ" + PediaName;
                try
                {
                    table.Execute(TableOperation.InsertOrReplace(myinfo));
                    if (previous != null) DeleteShareRows(table, PediaName, ownerID, previous.sharedwith);
                    foreach (string email in sharedwith_UserEmails)
                    {
                        myinfo.PartitionKey = email;
                        myinfo.RowKey = "fenridor" + PediaName + "|" + ownerID;
                        table.Execute(TableOperation.InsertOrReplace(myinfo));
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }

        // A failing delete, for example of a row already gone, is ignored.
        private static void DeleteShareRows(CloudTable table, string PediaName, string ownerID, string sharedwith)
        {
            foreach (string email in sharedwith.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DynamicTableEntity rowToDelete = new DynamicTableEntity(email.Trim(), "fenridor" + PediaName + "|" + ownerID);
                rowToDelete.ETag = "*";
                try
                {
                    table.Execute(TableOperation.Delete(rowToDelete));
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes the share rows, every item and the owner row of a pedia list. False without a
        /// key or when the owner row is missing.
        /// </summary>
        public static Task<bool> AllanexPediaList_DeleteEntryT(string PediaName, string ownerID)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepedia");
                if (table == null) return false;
                AllanexPediaListR listinfo = TryGetPediaListInfoR(PediaName, ownerID).Result;
                if (listinfo == null) return false;

                DeleteShareRows(table, PediaName, ownerID, listinfo.sharedwith);
                if (!DeletePediaItems(PediaName, ownerID, null)) return false;
                listinfo.ETag = "*";
                try
                {
                    table.Execute(TableOperation.Delete(listinfo));
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Takes a recipient off a shared pedia list: the recipient leaves the owner row's
        /// sharedwith and their share row is deleted.
        /// </summary>
        public static Task<bool> WithdrawUserFromSharedPedia(string PediaName, string ownerID, string uemail)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepedia");
                if (table == null) return false;
                AllanexPediaListR listinfo = TryGetPediaListInfoR(PediaName, ownerID).Result;
                if (listinfo == null) return false;

                DeleteShareRows(table, PediaName, ownerID, uemail);
                listinfo.sharedwith = String.Join(",", listinfo.sharedwith.Split(',').Where(email => !string.Equals(email.Trim(), uemail, StringComparison.InvariantCultureIgnoreCase)));
                listinfo.ETag = "*";
                try
                {
                    table.Execute(TableOperation.Replace(listinfo));
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Deletes the items of a pedia, only those one user added when addedBy is given.
        /// </summary>
        private static bool DeletePediaItems(string PediaName, string ownerID, string addedBy)
        {
            CloudTable table = GetPediaTable("nogglepediaitems");
            if (table == null) return false;

            string filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, ownerID + "|" + PediaName);
            if (addedBy != null)
            {
                filterString = TableQuery.CombineFilters(filterString, TableOperators.And,
                    TableQuery.GenerateFilterCondition("addedBy", QueryComparisons.Equal, addedBy));
            }
            try
            {
                foreach (DynamicTableEntity item in table.ExecuteQuery(new TableQuery().Where(filterString)).ToList())
                {
                    table.Execute(TableOperation.Delete(item));
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static Task<bool> AllanexPediaList_DeleteEntriesFromSharerT(string PediaName, string ownerID, string addedBy)
        {
            return Task.Run(() => DeletePediaItems(PediaName, ownerID, addedBy));
        }
        #endregion
    }
}
