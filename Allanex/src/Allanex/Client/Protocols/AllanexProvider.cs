using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Allanex.Indexing.Index;
using Allanex.Indexing.Index.Parsers;

namespace Allanex.Client.Protocols
{
    /// <summary>
    /// The local provider: indexes the folders of a library on this computer's disks.
    /// </summary>
    public class AllanexProvider : Provider
    {
        public const string ProviderID = "Allanex.Client.Protocols.AllanexProvider";

        const int SILENT_INDEXING = 0; // No document messages sent to window

        /// <summary>
        /// Files larger than this many bytes are left out; 0 takes every size.
        /// </summary>
        public long MaxFileSize;

        public string currentDirectory;
        public FileInfo[] currentFiles;
        Queue<string> directoryQueue = new Queue<string>();

        public override string Status
        {
            get { return currentDirectory != null ? currentDirectory : ""; }
        }

        public override async Task<bool> AsyncEnsureConnection(string user, string upw, bool silent = false)
        {
            return true;
        }

        public override async Task<bool> OpenFileWithProvider(string fname, string fid = "", string outputpath = "")
        {
            try
            {
                Process.Start(fname);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override async Task<string> GetParentFolder(string fid)
        {
            return Path.GetDirectoryName(fid);
        }

        public override async Task<List<Folder>> AsyncGetDirectories(string path)
        {
            List<Folder> folders = new List<Folder>();
            foreach (DirectoryInfo d in new DirectoryInfo(path).GetDirectories())
                folders.Add(new Folder(d.FullName, d.Name));
            return folders;
        }

        bool Include(string name)
        {
            return Regex.IsMatch(name, this.IncludeNamePattern, RegexOptions.IgnoreCase);
        }

        bool Exclude(string name)
        {
            return Regex.IsMatch(name, this.ExcludeNamePattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// CREATE DOCUMENT ITEM; null when the file's format cannot be read
        /// </summary>
        DocumentItem Create(FileInfo fi, string owner)
        {
            string text = FileParser.Parse(fi, MaxParseLength, this.OCRforPics);
            if (text == null)
                return null;
            return this.New(fi.FullName, fi.Name, "", fi.LastWriteTime, fi.Length, "", text, owner, fi.Extension.TrimStart('.'), LibName);
        }

        /// <summary>
        /// Reset - sets scan back to the library's folders
        /// </summary>
        public override void Reset()
        {
            currentDirectory = null;
            directoryQueue.Clear();
            foreach (string scanDirectory in scanDirectories)
                directoryQueue.Enqueue(scanDirectory);
            if (directoryQueue.Count == 0 && !string.IsNullOrEmpty(startDirectory))
                directoryQueue.Enqueue(startDirectory);
        }

        /// <summary>
        /// Next -- each call indexes a single directory
        /// </summary>
        public override bool Next(Index index, CancellationToken cts)
        {
            last = null;

            int indexingType = INDEX_TYPE;
            string currentOwnerContact = index._ownerContact;
            string currentLib = index._activeLib.LibName;

            // completes current directory, unless an interrupted run has finished it already
            if (currentDirectory != null && !index.IndexedDirsCache.FinishedDir.ContainsKey(currentDirectory))
            {
                if (indexingType != SILENT_INDEXING)
                    IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") " + currentDirectory));

                try
                {
                    ParallelOptions options = new ParallelOptions();
                    options.CancellationToken = cts;
                    options.MaxDegreeOfParallelism = 2;

                    Parallel.ForEach(currentFiles, options, fi =>
                    {
                        cts.ThrowIfCancellationRequested();
                        try
                        {
                            if (Include(fi.Name) && !Exclude(fi.Name) && (MaxFileSize <= 0 || fi.Length <= MaxFileSize))
                            {
                                int docstatus = AlreadyAdded(fi.FullName, fi.LastWriteTime, index);

                                // -1 : Exists, but has old last write time
                                // 0  : Does not exist
                                if (docstatus <= 0)
                                {
                                    if (docstatus == -1 && indexingType != SILENT_INDEXING)
                                        IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File updated in index: " + fi.Name));

                                    if (indexingType != SILENT_INDEXING)
                                    {
                                        long documentsAdded = Interlocked.Read(ref index.documentsAdded);
                                        IndexTools.CallFileDocumented(new IndexTools.FileCustomEventArgs(documentsAdded.ToString().PadLeft(7) + " " + fi.Name.PadRight(80) + " " + ("[" + currentLib + "]").PadLeft(20)));
                                    }

                                    DocumentItem newDoc = Create(fi, currentOwnerContact);
                                    if (newDoc != null)
                                    {
                                        this.Add(index, newDoc, indexingType);
                                        last = newDoc;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            if (indexingType != SILENT_INDEXING)
                                IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File System Provider: File access error " + fi.Name));
                        }
                    });
                }
                catch
                {
                    if (indexingType != SILENT_INDEXING)
                        IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File System Provider: Interruted or Error"));

                    return false; // terminate indexing
                }

                index.IndexedDirsCache.FinishedDir.TryAdd(currentDirectory, 1);
            }
            currentDirectory = null;

            // navigate to the next folder that can be listed; its subfolders are queued
            while (currentDirectory == null && directoryQueue.Count > 0)
            {
                currentDirectory = directoryQueue.Dequeue();
                try
                {
                    DirectoryInfo di = new DirectoryInfo(currentDirectory);
                    currentFiles = di.GetFiles();
                    foreach (DirectoryInfo d in di.GetDirectories())
                        directoryQueue.Enqueue(d.FullName);
                }
                catch
                {
                    if (indexingType != SILENT_INDEXING)
                        IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File System Provider: Not able to scan directory " + currentDirectory));
                    currentDirectory = null;
                }
            }

            // prepare for next iteration where currentDirectory will be indexed
            return currentDirectory != null;
        }
    }
}
