// Stands in for Carrot2's Lingo algorithm: a plain term-sharing clustering written for this program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Org.Carrot2.Core
{
    /// <summary>
    /// Groups documents that share salient terms of their titles and snippets: terms held by at
    /// least two documents but not by all, other than stop words, query terms, single letters and
    /// numbers.
    /// The most widely held term seeds a cluster; the terms most of its documents share join the
    /// label, up to maxLabels terms. A document joins a cluster when it holds at least
    /// threshold tenths of the label's terms. A cluster needs two documents and is dropped when
    /// an earlier cluster holds the same documents.
    /// </summary>
    public class LingoClusteringAlgorithm
    {
        static readonly Regex word = new Regex(@"[\p{L}\p{Nd}]+");

        internal static IEnumerable<string> Terms(string text)
        {
            return word.Matches(text ?? string.Empty).Cast<Match>()
                .Select(match => match.Value.ToLowerInvariant());
        }

        public IList<Cluster> Cluster(IList<Document> documents, string query, ISet<string> stopWords, int maxLabels, int threshold)
        {
            var excluded = new HashSet<string>(stopWords);
            excluded.UnionWith(Terms(query));
            var documentTerms = documents
                .Select(document => new HashSet<string>(Terms(document.Title + " " + document.Snippet)
                    .Where(term => term.Length > 1 && !excluded.Contains(term) && !term.All(char.IsDigit))))
                .ToList();

            var holders = new Dictionary<string, List<int>>();
            for (int i = 0; i < documentTerms.Count; i++)
            {
                foreach (var term in documentTerms[i])
                {
                    if (!holders.TryGetValue(term, out var list))
                        holders[term] = list = new List<int>();
                    list.Add(i);
                }
            }
            var salient = holders.Where(entry => entry.Value.Count > 1 && entry.Value.Count < documents.Count)
                .OrderByDescending(entry => entry.Value.Count)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => entry.Key)
                .ToList();

            var clusters = new List<Cluster>();
            var taken = new List<HashSet<int>>();
            var used = new HashSet<string>();
            foreach (var seed in salient)
            {
                if (used.Contains(seed))
                    continue;
                var seedDocuments = holders[seed];
                var label = new List<string> { seed };
                label.AddRange(salient
                    .Where(term => term != seed && !used.Contains(term))
                    .Select(term => new { term, shared = seedDocuments.Count(i => documentTerms[i].Contains(term)) })
                    .Where(candidate => candidate.shared * 2 > seedDocuments.Count)
                    .OrderByDescending(candidate => candidate.shared)
                    .Take(Math.Max(0, maxLabels - 1))
                    .Select(candidate => candidate.term));
                used.UnionWith(label);

                int needed = Math.Max(1, (int)Math.Ceiling(label.Count * threshold / 10.0));
                var members = Enumerable.Range(0, documents.Count)
                    .Where(i => label.Count(documentTerms[i].Contains) >= needed)
                    .ToList();
                if (members.Count < 2 || taken.Any(earlier => earlier.SetEquals(members)))
                    continue;
                taken.Add(new HashSet<int>(members));
                clusters.Add(new Cluster(string.Join(" ", label), members.Select(i => documents[i]).ToList()));
            }
            return clusters;
        }
    }
}
