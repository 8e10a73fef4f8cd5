/*
 * Groups search results into labelled clusters with the Carrot2 Lingo algorithm. Each ResultItem
 * becomes a Document (file name as title, snippet as body, path as content URL), and the list goes
 * with the cleaned query and tuning attributes to a pooling controller. Each returned cluster is
 * copied into a GroupItem holding its label, document count and document paths. The controller
 * must be initialised before Process is called, and it is disposed once the clusters are copied.
 */
using System;
using System.Collections.Generic;
using Org.Carrot2.Source.Lucene;
using Org.Carrot2.Util.Resource;
using Org.Carrot2.Core;
using Org.Carrot2.Source;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace AllanexMap
{
    public class Clustering
    {
        public static List<GroupItem> BuildAllanexMap(List<ResultItem> resultitems, string query, bool reloadLexica = false, bool strongClustering = false)
        {
            List<GroupItem> groupItems = new List<GroupItem>();
            groupItems.Clear();
            // Removes any run of characters other than letters, digits, space, '-', '_', '/', '\'
            // and '^', so "C# notes!" becomes "C notes".
            Regex unwantedCharacters = new Regex(@"[^a-zA-Z^0-9^ ^\-^_\/^\\]+");
            query = unwantedCharacters.Replace(query, String.Empty);
            using (var controller = ControllerFactory.CreatePooling())
            {


                var attrs = new Dictionary<string, Object>();
                // Lexicon resources are looked up in the bin\ClusteringDictionaries directory and
                // in the assembly that contains Lingo.
                attrs[AttributeNames.ResourceLookup] = new ResourceLookup(
                    new DirLocator(@"bin\ClusteringDictionaries"),
                    new AssemblyLocator(new List<Assembly>() { Algorithms.List.Lingo().Assembly })
                );
                controller.Init(attrs);

                Type algorithmType = Algorithms.List.Lingo();
                List<Document> documents = new List<Document>();

                foreach (var item in resultitems)
                {
                    var title = item.File;
                    var snippet = item.snippet;
                    var contentUrl = item.path;
                    documents.Add(new Document(title, snippet, contentUrl));

                }


                var processingAttributes = new Dictionary<string, Object>();
                processingAttributes[AttributeNames.Documents] = documents;
                processingAttributes[AttributeNames.Query] = query;
                processingAttributes["PART-OF-SPEECH-ANNOTATOR.TAGGING-ALGORITHM"] = 5;
                // Strong clustering uses rank factor 5.0, threshold 1, one label and exponent 0.1;
                // the default uses 1.5, 5, 5 and 0.9.
                processingAttributes["LINGO.BASE-MATRIX-RANK-FACTOR"] = strongClustering ? 5.0 : 1.5;
                processingAttributes["LINGO.CLUSTER-ASSIGNMENT-THRESHOLD"] = strongClustering ? 1 : 5;
                processingAttributes["LINGO.MAX-LABELS"] = strongClustering ? 1 : 5;
                processingAttributes["LINGO.INITIAL-MATRIX-TERM-WEIGHT.EXPONENT"] = strongClustering ? 0.1 : 0.9;
                processingAttributes["RELOAD-LEXICA-DATA"] = reloadLexica;

                var groups = controller.Process(processingAttributes, algorithmType).Clusters;


                GroupItem groupItem;
                foreach (var group in groups)
                {
                    groupItem = new GroupItem();
                    groupItem.Name = group.Label;
                    groupItem.DocCount = group.AllDocuments.Count;
                    groupItem.docs = new List<string>();
                    foreach (var doc in group.AllDocuments)
                    {
                        // Documents are identified by the path stored as ContentUrl.
                        groupItem.docs.Add(doc.ContentUrl);
                    }
                    groupItems.Add(groupItem);
                }

            }
            // Is empty when Lingo returns no clusters.
            return groupItems;
        }
    }
}
