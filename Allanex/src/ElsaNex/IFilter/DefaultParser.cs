/*
 * Pulls plain text out of a file through the Windows IFilter COM interface loaded from query.dll.
 * GetFilter obtains the filter and IsParseable only checks that one loads. Extract walks the
 * filter's chunks and copies text from text chunks into a builder until maxLength is reached, the
 * chunks run out or ten minutes pass.
 */
#region

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace ElsaNex.IFilter {
    public class DefaultParser {
        [DllImport("query.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadIFilter(string pwcsPath, [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, ref IFilter ppIUnk);

        /// <summary>
        /// Any nonzero HRESULT becomes null, so callers check only for null.
        /// </summary>
        private static IFilter GetFilter(string path) {
            IFilter filter = null;
            int hResult = LoadIFilter(path, null, ref filter);
            if (hResult != 0) {
                return null;
            }
            return filter;
        }

        /// <summary>
        /// The filter is loaded just to test that one exists, and is released at once.
        /// </summary>
        public static bool IsParseable(string filename) {
            IFilter filter = GetFilter(filename);
            if (filter == null) {
                return false;
            }
            Marshal.ReleaseComObject(filter);
            return true;
        }

        /// <summary>
        /// Returns null when no filter loads or time runs out. Returns an empty string when Init or
        /// a later call throws, because the catch empties the builder but keeps it.
        /// </summary>
        public static string Extract(string path, int maxLength) {
            StringBuilder data = new StringBuilder();
            IFilter filter = null;
            uint bufferSize = 16348;
            StringBuilder buffer = new StringBuilder((int)bufferSize);
            const int chunkTimeoutMinutes = 10;

            // While the builder is still empty, a negative maxLength throws here, outside the try.
            data.Capacity = maxLength;

            try {
                filter = GetFilter(path);

                if (filter == null) {
                    // No ifilter available for this file
                    data.Clear();
                    data = null;
                    return null;
                }
                uint chunkId = 0;
                STAT_CHUNK statChunk = default(STAT_CHUNK);
                IFILTER_INIT iFilterFlags = IFILTER_INIT.CANON_PARAGRAPHS | IFILTER_INIT.HARD_LINE_BREAKS | IFILTER_INIT.CANON_HYPHENS | IFILTER_INIT.CANON_SPACES | IFILTER_INIT.APPLY_INDEX_ATTRIBUTES | IFILTER_INIT.APPLY_CRAWL_ATTRIBUTES | IFILTER_INIT.APPLY_OTHER_ATTRIBUTES | IFILTER_INIT.SEARCH_LINKS | IFILTER_INIT.FILTER_OWNED_VALUE_OK;

                if (filter.Init(iFilterFlags, 0, null, ref chunkId) != 0) {
                    throw new Exception("IFilter.Init on " + path + " failed.");
                }
                bool continueFilter = true;
                IFilterReturnCodes chunkCode;
                // The stopwatch starts once, so the ten-minute limit covers all chunks together.
                Stopwatch stopwatch = Stopwatch.StartNew();
                TimeSpan timeout = TimeSpan.FromMinutes(chunkTimeoutMinutes);

                // An embedded object or link without a filter ends only its own chunk; the chunks after it are read on.
                while (((chunkCode = filter.GetChunk(out statChunk)) == 0 || chunkCode == IFilterReturnCodes.FILTER_E_EMBEDDING_UNAVAILABLE || chunkCode == IFilterReturnCodes.FILTER_E_LINK_UNAVAILABLE) && continueFilter) {
                    if (stopwatch.Elapsed > timeout) {
                        // Bail out, this file is bad.
                        return null;
                    }
                    // Only text chunks are read. Value chunks and the unavailable-embedding or
                    // link codes fall through to the next GetChunk.
                    if (chunkCode == 0 && statChunk.flags == CHUNKSTATE.CHUNK_TEXT) {
                        if (stopwatch.Elapsed > timeout) {
                            return null;
                        }
                        IFilterReturnCodes textCode = IFilterReturnCodes.S_OK;
                        while ((textCode == IFilterReturnCodes.S_OK || textCode == IFilterReturnCodes.FILTER_S_LAST_TEXT) &&
                               continueFilter) {
                            if (stopwatch.Elapsed > timeout) {
                                return null;
                            }
                            // GetText rewrites bufferSize with the count it wrote, so it is reset
                            // before every call.
                            bufferSize = 16348;
                            textCode = filter.GetText(ref bufferSize, buffer);
                            if (bufferSize > 0 && buffer.Length > 0) {
                                // We have to trim the end of the buffer (which contains garbage)
                                if (buffer.Length < bufferSize) {
                                    bufferSize = (uint)buffer.Length;
                                }
                                // A space separates pieces. The limit is checked only after a
                                // whole piece is added: with maxLength 100, 90 characters held and
                                // a 50-character piece, the result holds 141 characters.
                                data.Append(buffer.ToString(0, (int)bufferSize));
                                data.Append(' ');
                            }
                            if (data.Length >= maxLength) {
                                // Clearing continueFilter ends both the text loop and the chunk
                                // loop.
                                continueFilter = false;
                            }
                        }
                    }
                    if (data.Length >= maxLength) {
                        continueFilter = false;
                    }
                }
            } catch (Exception) {
                buffer.Clear();
                if (data != null) {
                    data.Clear();
                }
            } finally {
                buffer.Clear();
                if (filter != null) {
                    // This also runs on the timeout returns, so the COM filter is released on
                    // every path.
                    Marshal.ReleaseComObject(filter);
                }
            }
            return data != null ? data.ToString() : null;
        }
    }
}
