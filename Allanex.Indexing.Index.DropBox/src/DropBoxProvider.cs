/*
 * Indexes files stored in Dropbox by walking folders breadth-first, one folder per call to Next.
 * Reset seeds a queue with the scan directories. Each Next call first indexes the files of the
 * folder it listed on the previous call, then dequeues folders until one lists, keeping its files
 * in currentFiles and queuing its subfolders. Matching files are downloaded, parsed to text and
 * added under an id of "[DropBox]" plus the lowercased path, which OpenFileWithProvider strips
 * again to fetch a local copy. Reset must run before Next, and currentDirectory and currentFiles
 * carry state from one Next call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Allanex.Client;
using Allanex.Indexing.Index.Parsers;

using Dropbox.Api.Files;
using Dropbox.Api;

namespace Allanex.Indexing.Index.DropBox
{
    public class DropBoxProvider : Allanex.Indexing.Index.Provider
    {
        /// <summary>
        /// Shared by connection, folder listing and download calls, including the parallel workers
        /// in Next.
        /// </summary>
        DropBoxProviderHelper dropboxApi = new DropBoxProviderHelper();

        const int SILENT_INDEXING = 0; // No document messages sent to window
        const int FAST_INDEXING = 1;   // Some messages sent to window
        const int SAVE_INDEXING = 2;   // Full messages sent to window

        /// <summary>
        /// Next skips files whose server modified time is not later than this; at MinValue every
        /// file passes this test.
        /// </summary>
        public DateTime FirstLastWriteTime = DateTime.MinValue;

        /// <summary>
        /// Folder whose files the next Next call will index; null means none is pending. Also
        /// reported as Status.
        /// </summary>
        public string currentDirectory;
        /// <summary>
        /// Lazy Where query over the listing of currentDirectory, enumerated only when Next indexes
        /// that folder.
        /// </summary>
        public IEnumerable<Metadata> currentFiles;
        /// <summary>
        /// Folder paths still to list, in breadth-first order.
        /// </summary>
        Queue<string> directoryQueue = new Queue<string>();
        public long scannedfilescount;
        Allanex.Indexing.Index.Parsers.FileParser parser;

        public DropBoxProvider()
        {
            // This single parser is used by every file, including from the two parallel workers in
            // Next.
            parser = new FileParser(null, null);
        }

        public override string Status
        {
            get
            {
                return currentDirectory != null ? currentDirectory : "";
            }
        }

        public override string Type
        {
            get
            {
                return "DropBox";
            }
        }

        /// <summary>
        /// Connect to Dropbox API
        /// </summary>
        async public override Task<bool> AsyncEnsureConnection(string user, string upw, bool silent = false)
        {
            return await dropboxApi.AsyncInitConnection();
        }

        /// <summary>
        /// Open file with provider
        /// </summary>
        async public override Task<bool> OpenFileWithProvider(string fname, string fid = "", string outputpath = "")
        {
            // Example: "[DropBox]/docs/a.pdf" gives "/docs/a.pdf", and the local copy goes to
            // outputpath\temp\DropBox/docs/a.pdf.
            string path = fname.Replace("[" + this.Type + "]",""); // strip the pseudo-path identifier
            string localCopy = Path.Combine(outputpath, "temp", Type + path); // one copy per Dropbox path

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localCopy));

                // if not already downloaded...
                if (!File.Exists(localCopy))
                {
                    // download to local temp storage
                    byte[] file = await dropboxApi.AsyncDownloadFileAsBytes(path);
                    // Only existence is checked, so on later calls an existing local copy is
                    // opened as is.
                    File.WriteAllBytes(localCopy, file);
                }

                // show document
                Process.Start(localCopy);
                return true;
            }
            catch
            {
                // A failure in folder creation, download, writing or process start returns false
                // instead of throwing.
                return false;
            }
        }

        async public override Task<string> GetParentFolder(string fid)
        {
            // Keeps everything before the last slash: "/a/b/c.txt" gives "/a/b" and "/top" gives
            // ""; with no slash LastIndexOf is -1 and Max clamps the length to 0.
            return fid.Substring(0, Math.Max(0, fid.LastIndexOf('/')));
        }

        async public override Task<List<Folder>> AsyncGetDirectories(string fullpath)
        {
            List<Folder> folders = new List<Folder>();

            var list = await this.dropboxApi.client.Files.ListFolderAsync(fullpath);

            var dirs = list.Entries.Where(i => i.IsFolder);

            foreach (var d in dirs)
            {
                Folder folder = new Folder(string.Empty);
                folder.name = d.Name;
                // The lowercased path is the same form Next queues and uses in document ids.
                folder.path = d.PathLower;
                folders.Add(folder);
            }

            return folders;
        }


        bool Include(string name)
        {
            // Case-insensitive match anywhere in the name unless the pattern itself is anchored.
            return Regex.IsMatch(name, this.IncludeNamePattern, RegexOptions.IgnoreCase);
        }

        bool Exclude(string name)
        {
            return Regex.IsMatch(name, this.ExcludeNamePattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// CREATE DOCUMENT ITEM
        /// </summary>
        DocumentItem Create(byte[] file, FileMetadata filemeta, string owner = "")
        {
            try
            {
                // CREATE INDEX DOCUMENT

                string content = parser.Parse(null, MaxParseLength, this.OCRforPics, file, filemeta.Name);

                // A null parse result creates no document and the method returns null.
                if (content != null)
                {
                    string author = "";
                    string metaData = "";
                    string type = "";

                    try
                    {
                        // The extension without its dot, e.g. "report.PDF" gives "PDF".
                        type = System.IO.Path.GetExtension(filemeta.Name).TrimStart(new char[] { '.' });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }

                    // The id built here matches the one AlreadyAdded checks in Next, so updated
                    // files are recognised.
                    return this.New("[" + this.Type + "]" + filemeta.PathLower, filemeta.Name, author, filemeta.ServerModified, (long)filemeta.Size, metaData, content, owner, type, this.LibName);
                }
            }
            catch 
            {
                // Parse or creation errors give null, which Next treats as nothing to add.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Reset - sets scan back to beginning
        /// </summary>
        public override void Reset()
        {
            // currentDirectory is not cleared, so a folder left pending by an earlier pass is
            // still indexed on the next Next call.
            this.scannedfilescount = 0;
            directoryQueue.Clear();
            foreach (string scanDir in scanDirectories)
                directoryQueue.Enqueue(scanDir);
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

            // completes current directory
            if (currentDirectory != null)
            {
                Trace.TraceInformation("DropBoxProvider:Scanning " + currentDirectory);

                // When offline the folder's files are skipped, yet currentDirectory is still
                // cleared below, so they are not retried in this pass.
                if (!IndexTools.GetOnlineStatus())
                {
                    if (indexingType != SILENT_INDEXING)
                        IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") No network - skipped folder: " + currentDirectory));
                }
                else
                {
                    if (indexingType != SILENT_INDEXING)
                        IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") DropBox: " + currentDirectory));

                    try
                    {
                        ParallelOptions options = new ParallelOptions();
                        options.CancellationToken = cts;
                        // At most two files are downloaded and parsed at once; a cancelled token
                        // ends ForEach with an exception that the outer catch turns into false.
                        options.MaxDegreeOfParallelism = 2;

                        Parallel.ForEach(currentFiles, options, (entry, state, currentFileIndex) =>
                        {
                            // Checked per entry so a cancellation takes effect between files.
                            cts.ThrowIfCancellationRequested();

                            var file = entry.AsFile;

                            try
                            {
                                // Cheapest test first: date, then include and exclude patterns,
                                // before the index is queried.
                                if (file.ServerModified > FirstLastWriteTime && Include(file.Name) && !Exclude(file.Name))
                                {
                                    int docstatus = AlreadyAdded("[" + this.Type + "]" + file.PathLower, file.ServerModified, index);

                                    // -1 : Exists, but has old last write time
                                    // 0 / 1  : Does not exist

                                    if (docstatus <= 0) //OK
                                    {
                                        if (docstatus == -1)
                                        {
                                            if (indexingType != SILENT_INDEXING)
                                                IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File updated in index: " + entry.Name));
                                        }

                                        if (indexingType != SILENT_INDEXING)
                                        {
                                            // Workers run concurrently, so the counter is read
                                            // atomically.
                                            long added = Interlocked.Read(ref index.documentsAdded);
                                            IndexTools.CallFileDocumented(new IndexTools.FileCustomEventArgs(added.ToString().PadLeft(7) + " " + entry.Name.PadRight(80) + " " + ("[" + currentLib + "]").PadLeft(20)));
                                        }

                                        // get file contents (async)
                                        var download = Task.Run<byte[]>(async () => {
                                            return await dropboxApi.Download("",file);
                                        });

                                        // Blocks this worker until the download finishes; Task.Run
                                        // runs the async call on the thread pool so its awaits do
                                        // not depend on the caller's context.
                                        var filebody = download.Result;

                                        DocumentItem newDoc = this.Create(filebody, file, currentOwnerContact);

                                        if (newDoc != null)
                                        {
                                            // Add receives the indexing type, which sets how many
                                            // messages reach the window.
                                            this.Add(index, newDoc, indexingType);
                                            newDoc = null;
                                        }
                                    }
                                }
                            }
                            catch 
                            {
                                // An error on one file is reported and the loop goes on with the
                                // remaining files.
                                if (indexingType != SILENT_INDEXING)
                                    IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") DropBox Provider: File access error"));
                            }
                        });
                    }
                    catch
                    {
                        if (indexingType != SILENT_INDEXING)
                            IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") DropBox Provider: Interruted or Error"));

                        // Returning false stops indexing; currentDirectory stays set because the
                        // clear below is skipped.
                        return false; // terminate indexing
                    }
                }

                // Cleared so the folder is not indexed twice.
                currentDirectory = null;
            }

            // navigate scanned folders
            // - makes attempt to index usefull folder
            {
                // Phase two picks the folder for the next call; Next returns true while a folder
                // is pending or more are queued, and false when the scan is done.
                bool success = true;

                while (success)
                {
                    if (directoryQueue.Count > 0)
                    {
                        // The queue is touched only here and in Reset, outside the parallel loop.
                        currentDirectory = directoryQueue.Dequeue();

                        // get members of folder
                        // - queue subfolders
                        try
                        {
                            var list = Task.Run<ListFolderResult>(async () =>
                            {
                                return await dropboxApi.client.Files.ListFolderAsync(currentDirectory);
                            }
                                
                            ).Result;

                            // Only files are kept here; folders are queued below.
                            currentFiles = list.Entries.Where(i => i.IsFile);

                            var dirs = list.Entries.Where(i => i.IsFolder);

                            // Subfolders go to the back of the queue, giving breadth-first order.
                            foreach (var d in dirs)
                                directoryQueue.Enqueue(d.PathLower);

                            // One listed folder per call, so each Next indexes a single directory.
                            success = false; // success: terminate nav
                        }
                        catch
                        {
                            if (indexingType != SILENT_INDEXING)
                                IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("(" + currentLib + ") File System Provider: Not able to scan directory " + currentDirectory));
                            // The folder that failed to list is dropped and the loop tries the
                            // next one in the queue.
                            success = true;
                        }
                    }
                    else success = false; // end of queue: terminate nav
                }

                // done with current directory
                // -- prepare for next iteration where currentDirectory will be indexed
                if (currentDirectory == null)
                    return (directoryQueue.Count > 0);
                else
                    return true;
            }
        }

    }
}
