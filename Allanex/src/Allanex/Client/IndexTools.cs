using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Allanex.Client.Protocols;
using Allanex.Indexing.Index;
using Lucene.Net.Index;
using Lucene.Net.Store;
using ProtoBuf;

namespace Allanex.Client
{
    /// <summary>
    /// Runs the indexing of libraries: one task per library drives the library's provider over its
    /// folders into its index, and reports through the events below.
    /// </summary>
    public static class IndexTools
    {
        public static class Enumerations
        {
            /// <summary>
            /// The values of Provider.INDEX_TYPE.
            /// </summary>
            public enum IndexingType
            {
                SILENT_INDEXING = 0,
                FAST_INDEXING = 1,
                SAVE_INDEXING = 2
            }
        }

        public class FileCustomEventArgs : EventArgs
        {
            public string Message;

            public FileCustomEventArgs(string message)
            {
                Message = message;
            }
        }

        public class IndexingEventArgs : EventArgs
        {
            public Index IndexingIndex;
            public Enumerations.IndexingType Indexing_type;

            public IndexingEventArgs(Index indexingIndex, Enumerations.IndexingType indexingType)
            {
                IndexingIndex = indexingIndex;
                Indexing_type = indexingType;
            }
        }

        /// <summary>
        /// Messages about the run (folders, updates, errors).
        /// </summary>
        public static event EventHandler<FileCustomEventArgs> AddMessage;
        /// <summary>
        /// One message for each file that is indexed.
        /// </summary>
        public static event EventHandler<FileCustomEventArgs> FileDocumented;
        /// <summary>
        /// Raised when a library's run has ended (finished, interrupted or failed).
        /// </summary>
        public static event EventHandler<IndexingEventArgs> IndexingStateChanged;

        public static readonly object indexLock = new object();
        public static readonly char[] trimChars = { ' ', '\t', '\r', '\n', '.', ',', ';', ':', '-', '[', ']' };

        /// <summary>
        /// Names of the libraries being indexed now.
        /// </summary>
        public static readonly ConcurrentDictionary<string, bool> NamesOfIndexingLibs = new ConcurrentDictionary<string, bool>();

        private static readonly ConcurrentDictionary<string, Index> runningIndexes = new ConcurrentDictionary<string, Index>();
        private static int numberOfActiveTasks;
        private static volatile bool waitUntilAllIndexersEnded;
        private static List<Type> providerTypes;
        private static readonly ConcurrentDictionary<Type, Provider> providerInstances = new ConcurrentDictionary<Type, Provider>();

        public static int NumberOfActiveTasks
        {
            get { return numberOfActiveTasks; }
        }

        public static bool Indexing
        {
            get { return numberOfActiveTasks > 0; }
        }

        /// <summary>
        /// True from an interrupt until every running indexer has ended.
        /// </summary>
        public static bool GetStatus_WaitUntilAllIndexersEnded()
        {
            return waitUntilAllIndexersEnded;
        }

        public static bool GetOnlineStatus()
        {
            return Utils.isOnline;
        }

        public static void CallAddMessage(FileCustomEventArgs e)
        {
            AddMessage?.Invoke(null, e);
        }

        public static void CallFileDocumented(FileCustomEventArgs e)
        {
            FileDocumented?.Invoke(null, e);
        }

        /// <summary>
        /// IDs of the providers found beside the program (the local provider is not listed).
        /// </summary>
        public static List<string> Providers
        {
            get { return ProviderTypes.Select(ProviderId).ToList(); }
        }

        public static object GetProvider(string id)
        {
            return GetProviderInstance(id, false);
        }

        /// <summary>
        /// The provider whose ID (or Type name) is <paramref name="id"/>; the local provider for
        /// its ID or none. A fresh instance with <paramref name="newInstance"/>, else a shared one.
        /// Null for an unknown ID.
        /// </summary>
        public static Provider GetProviderInstance(string id, bool newInstance)
        {
            Type type = null;
            if (string.IsNullOrEmpty(id) || id == AllanexProvider.ProviderID)
                type = typeof(AllanexProvider);
            else
                type = ProviderTypes.FirstOrDefault(t => ProviderId(t) == id) ?? ProviderTypes.FirstOrDefault(t => SharedInstance(t).Type == id);
            if (type == null)
                return null;
            return newInstance ? (Provider)Activator.CreateInstance(type) : SharedInstance(type);
        }

        private static Provider SharedInstance(Type type)
        {
            return providerInstances.GetOrAdd(type, t => (Provider)Activator.CreateInstance(t));
        }

        private static string ProviderId(Type type)
        {
            System.Reflection.FieldInfo field = type.GetField("ProviderID", BindingFlags.Public | BindingFlags.Static);
            return field != null ? (string)field.GetValue(null) : type.FullName;
        }

        /// <summary>
        /// Provider classes of the assemblies Allanex.Indexing.Index.*.dll in the program's folder.
        /// </summary>
        private static List<Type> ProviderTypes
        {
            get
            {
                if (providerTypes != null)
                    return providerTypes;
                List<Type> types = new List<Type>();
                foreach (string file in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Allanex.Indexing.Index.*.dll"))
                {
                    Type[] found;
                    try
                    {
                        found = Assembly.LoadFrom(file).GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        found = e.Types;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    types.AddRange(found.Where(t => t != null && !t.IsAbstract && typeof(Provider).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null));
                }
                providerTypes = types;
                return types;
            }
        }

        /// <summary>
        /// Starts indexing library <paramref name="libName"/> (its description lies in
        /// <paramref name="indexFolder"/>) into libFolder\libName, unless it is being indexed already.
        /// The returned task ends with the run.
        /// </summary>
        public static Task BeginIndexing(string libName, string indexFolder, int type, string libFolder, bool isTeam)
        {
            LibTools.LibInfo lib = LibTools.FindLibInfo(libName, indexFolder);
            if (lib == null)
            {
                CallAddMessage(new FileCustomEventArgs("(" + libName + ") Library not found"));
                return Task.FromResult(false);
            }
            if (!NamesOfIndexingLibs.TryAdd(libName, isTeam))
                return Task.FromResult(false);

            Provider provider;
            Index index;
            try
            {
                provider = GetProviderInstance(lib.Provider, true);
                provider.LibName = libName;
                provider.LibFolder = Path.Combine(indexFolder, libName);
                provider.INDEX_TYPE = type;
                provider.OCRforPics = lib.OCRforPics;
                provider.StoreFullText = lib.SaveText;
                if (!string.IsNullOrEmpty(lib.ExludeFilePattern))
                    provider.IncludeNamePattern = lib.ExludeFilePattern;
                provider.scanDirectories = lib.FoldersToIndex != null ? lib.FoldersToIndex.Cast<string>().ToList() : new List<string>();
                provider.startDirectory = provider.scanDirectories.FirstOrDefault() ?? string.Empty;
                if (provider is AllanexProvider local && lib.maxFileSize > 0)
                    local.MaxFileSize = lib.maxFileSize * 1024L * 1024L;

                index = new Index(lib, Path.Combine(libFolder, libName), lib.ContactEmail);
                string cacheFile = Path.Combine(indexFolder, libName + ".ngx");
                if (File.Exists(cacheFile))
                    using (FileStream stream = File.OpenRead(cacheFile))
                        index.IndexedDirsCache = Serializer.Deserialize<Index.DirsCache>(stream);
            }
            catch (Exception e)
            {
                NamesOfIndexingLibs.TryRemove(libName, out _);
                CallAddMessage(new FileCustomEventArgs("(" + libName + ") Indexing not started: " + e.Message));
                return Task.FromResult(false);
            }

            runningIndexes[libName] = index;
            Interlocked.Increment(ref numberOfActiveTasks);
            return Task.Run(() => RunIndexing(provider, index, (Enumerations.IndexingType)type));
        }

        private static void RunIndexing(Provider provider, Index index, Enumerations.IndexingType type)
        {
            string libName = index._activeLib.LibName;
            try
            {
                provider.AsyncEnsureConnection(index._activeLib.ClientUserEMail, index._activeLib.ClientUserPW, true).Wait();
                provider.Reset();
                while (!index.WasCancellationRequested && provider.Next(index, index.Cancellation.Token))
                {
                }
                provider.Unload();
                index.State = Index.IndexState.Stopped;
            }
            catch (Exception e)
            {
                index.State = Index.IndexState.Faulted;
                index._logger.Log(InternalErrorHandler.ErrorType.Error, "Indexing " + libName + ": " + e.Message);
                CallAddMessage(new FileCustomEventArgs("(" + libName + ") Indexing error: " + e.Message));
            }
            finally
            {
                try
                {
                    index.Dispose();
                    if (index._activeLib.isTeam)
                        LibTools.WriteLibInfo(index._activeLib, Path.Combine(index.IndexDirectory, "index.NGGI"));
                }
                catch (Exception e)
                {
                    index._logger.Log(InternalErrorHandler.ErrorType.Error, "Closing " + libName + ": " + e.Message);
                }
                runningIndexes.TryRemove(libName, out _);
                NamesOfIndexingLibs.TryRemove(libName, out _);
                Interlocked.Decrement(ref numberOfActiveTasks);
                IndexingStateChanged?.Invoke(null, new IndexingEventArgs(index, type));
                if (numberOfActiveTasks == 0)
                    waitUntilAllIndexersEnded = false;
            }
        }

        /// <summary>
        /// Asks every running indexer to stop after the file it is at.
        /// </summary>
        public static void InterruptIndexing()
        {
            if (numberOfActiveTasks > 0)
                waitUntilAllIndexersEnded = true;
            foreach (Index index in runningIndexes.Values)
            {
                index.State = Index.IndexState.Stopping;
                index.Cancellation.Cancel();
            }
        }

        /// <summary>
        /// The stored compressed text (GZip field) of a hit of the last search.
        /// </summary>
        public static byte[] GetEncTextDoc(int luceneDocId)
        {
            return LibTools.GetStoredText(luceneDocId);
        }

        public static int MainIndexSearcherMaxDoc()
        {
            return LibTools.MainReaderMaxDoc();
        }

        /// <summary>
        /// Number of documents in the index at <paramref name="indexPath"/>; 0 where there is none.
        /// </summary>
        public static int CountOfIndex2(string indexPath)
        {
            using (FSDirectory directory = FSDirectory.Open(new DirectoryInfo(indexPath)))
            {
                if (!DirectoryReader.IndexExists(directory))
                    return 0;
                using (DirectoryReader reader = DirectoryReader.Open(directory))
                    return reader.NumDocs;
            }
        }

        /// <summary>
        /// Bytes of the files of the index folder.
        /// </summary>
        public static long GetSizeOfIndex(string indexPath)
        {
            DirectoryInfo directory = new DirectoryInfo(indexPath);
            return directory.Exists ? directory.GetFiles().Sum(f => f.Length) : 0;
        }
    }
}
