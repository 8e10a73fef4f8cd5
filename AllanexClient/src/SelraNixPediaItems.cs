using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using ResultItem = Allanex.Client.LibTools.ResultItem;

namespace Allanex.Client
{
    public partial class SelraNix
    {
        #region Shared Pedia Items
        /// <summary>
        /// One row per item: the adder's e-mail plus "|" plus the MD5 of the item's path, so the
        /// same document added again replaces its row. The item itself is kept as JSON.
        /// </summary>
        private static DynamicTableEntity PediaItemRow(string PediaName, string ownerID, string addedBy, string path)
        {
            string pathhash;
            using (MD5 md5 = MD5.Create())
            {
                pathhash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path ?? string.Empty)).Select(b => b.ToString("x2")));
            }
            DynamicTableEntity row = new DynamicTableEntity(ownerID + "|" + PediaName, addedBy + "|" + pathhash);
            row.ETag = "*";
            return row;
        }

        private static bool InsertOrUpdatePediaItems(string PediaName, string ownerID, IEnumerable<ResultItem> items, string tableSASKey = null)
        {
            CloudTable table = GetPediaTable("nogglepediaitems", tableSASKey);
            if (table == null) return false;
            try
            {
                foreach (ResultItem item in items)
                {
                    DynamicTableEntity row = PediaItemRow(PediaName, ownerID, item.addedBy, item.path);
                    row.Properties["addedBy"] = new EntityProperty(item.addedBy);
                    row.Properties["path"] = new EntityProperty(item.path);
                    row.Properties["item"] = new EntityProperty(JsonConvert.SerializeObject(item));
                    table.Execute(TableOperation.InsertOrReplace(row));
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static Task<bool> InsertOrUpdateSinglePediaItemAsync(string PediaName, string ownerID, ResultItem item)
        {
            return Task.Run(() => InsertOrUpdatePediaItems(PediaName, ownerID, new[] { item }));
        }

        public static Task<bool> InsertOrUpdateAllanexPediaItemsTAsync(string PediaName, List<ResultItem> items, string ownerID, string tableSASKey = null)
        {
            return Task.Run(() => InsertOrUpdatePediaItems(PediaName, ownerID, items, tableSASKey));
        }

        /// <summary>
        /// Without scope only the items the recipients added come back, since the owner holds
        /// their own; with any scope every item does. Null without a key or when the query fails.
        /// </summary>
        public static Task<List<ResultItem>> RetrieveAllSharedAllanexPediaItemsAsync(string PediaName, string ownerID, string scope = null)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepediaitems");
                if (table == null) return null;

                string filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, ownerID + "|" + PediaName);
                if (scope == null)
                {
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And,
                        TableQuery.GenerateFilterCondition("addedBy", QueryComparisons.NotEqual, ownerID));
                }
                try
                {
                    return table.ExecuteQuery(new TableQuery().Where(filterString))
                        .Select(row => JsonConvert.DeserializeObject<ResultItem>(row.Properties["item"].StringValue))
                        .ToList();
                }
                catch
                {
                    return null;
                }
            });
        }

        public static Task<bool> AllanexPediaEntry_Delete(string PediaName, string ownerID, string addedBy, string path)
        {
            return Task.Run(() =>
            {
                CloudTable table = GetPediaTable("nogglepediaitems");
                if (table == null) return false;
                try
                {
                    table.Execute(TableOperation.Delete(PediaItemRow(PediaName, ownerID, addedBy, path)));
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }
        #endregion
    }
}
