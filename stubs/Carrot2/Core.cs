// Stands in for Carrot2's controller, documents and clusters: only the members AllanexMap calls.
using System;
using System.Collections.Generic;
using Org.Carrot2.Util.Resource;

namespace Org.Carrot2.Core
{
    public static class AttributeNames
    {
        public const string ResourceLookup = "RESOURCE-LOOKUP";
        public const string Documents = "DOCUMENTS";
        public const string Query = "QUERY";
    }

    public static class Algorithms
    {
        public static class List
        {
            public static Type Lingo()
            {
                return typeof(LingoClusteringAlgorithm);
            }
        }
    }

    public class Document
    {
        public Document(string title, string snippet, string contentUrl)
        {
            Title = title;
            Snippet = snippet;
            ContentUrl = contentUrl;
        }

        public string Title { get; }
        public string Snippet { get; }
        public string ContentUrl { get; }
    }

    public class Cluster
    {
        public Cluster(string label, IList<Document> allDocuments)
        {
            Label = label;
            AllDocuments = allDocuments;
        }

        public string Label { get; }
        public IList<Document> AllDocuments { get; }
    }

    public class ProcessingResult
    {
        public ProcessingResult(IList<Cluster> clusters)
        {
            Clusters = clusters;
        }

        public IList<Cluster> Clusters { get; }
    }

    public static class ControllerFactory
    {
        public static Controller CreatePooling()
        {
            return new Controller();
        }
    }

    /// <summary>
    /// Attributes given to Init apply to every Process call, which may override them. The stop
    /// words are pooled across controllers: read once, and again when RELOAD-LEXICA-DATA is true.
    /// </summary>
    public class Controller : IDisposable
    {
        const string StopWordsFile = "stopwords.txt";
        static readonly object lexicaLock = new object();
        static HashSet<string> pooledStopWords;

        readonly Dictionary<string, object> initAttributes = new Dictionary<string, object>();

        public void Init(IDictionary<string, object> attributes)
        {
            foreach (var attribute in attributes)
                initAttributes[attribute.Key] = attribute.Value;
        }

        public ProcessingResult Process(IDictionary<string, object> attributes, Type algorithmType)
        {
            var all = new Dictionary<string, object>(initAttributes);
            foreach (var attribute in attributes)
                all[attribute.Key] = attribute.Value;

            HashSet<string> stopWords;
            lock (lexicaLock)
            {
                if (pooledStopWords == null || Get(all, "RELOAD-LEXICA-DATA", false))
                {
                    var lookup = Get<ResourceLookup>(all, AttributeNames.ResourceLookup, null);
                    var lines = lookup?.ReadLines(StopWordsFile) ?? new string[0];
                    pooledStopWords = new HashSet<string>(LingoClusteringAlgorithm.Terms(string.Join(" ", lines)));
                }
                stopWords = pooledStopWords;
            }

            var algorithm = (LingoClusteringAlgorithm)Activator.CreateInstance(algorithmType);
            return new ProcessingResult(algorithm.Cluster(
                Get<IList<Document>>(all, AttributeNames.Documents, new List<Document>()),
                Get(all, AttributeNames.Query, string.Empty),
                stopWords,
                Get(all, "LINGO.MAX-LABELS", 3),
                Get(all, "LINGO.CLUSTER-ASSIGNMENT-THRESHOLD", 5)));
        }

        static T Get<T>(Dictionary<string, object> attributes, string key, T fallback)
        {
            return attributes.TryGetValue(key, out var value) && value is T typed ? typed : fallback;
        }

        public void Dispose()
        {
        }
    }
}
