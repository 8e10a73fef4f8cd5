#region

using System;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace ElsaNex.IFilter {
    /// <summary>
    /// The Windows Search IFilter COM interface that query.dll's LoadIFilter hands out.
    /// </summary>
    [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilter {
        [PreserveSig]
        IFilterReturnCodes Init(IFILTER_INIT grfFlags, int cAttributes, [MarshalAs(UnmanagedType.LPArray)] FULLPROPSPEC[] aAttributes, ref uint pdwFlags);

        [PreserveSig]
        IFilterReturnCodes GetChunk(out STAT_CHUNK pStat);

        [PreserveSig]
        IFilterReturnCodes GetText(ref uint pcwcBuffer, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder awcBuffer);

        [PreserveSig]
        IFilterReturnCodes GetValue(ref IntPtr ppPropValue);

        [PreserveSig]
        IFilterReturnCodes BindRegion([MarshalAs(UnmanagedType.Struct)] FILTERREGION origPos, ref Guid riid, ref IntPtr ppunk);
    }

    [Flags]
    public enum IFILTER_INIT : uint {
        NONE = 0,
        CANON_PARAGRAPHS = 1,
        HARD_LINE_BREAKS = 2,
        CANON_HYPHENS = 4,
        CANON_SPACES = 8,
        APPLY_INDEX_ATTRIBUTES = 16,
        APPLY_OTHER_ATTRIBUTES = 32,
        INDEXING_ONLY = 64,
        SEARCH_LINKS = 128,
        APPLY_CRAWL_ATTRIBUTES = 256,
        FILTER_OWNED_VALUE_OK = 512
    }

    public enum CHUNKSTATE {
        CHUNK_TEXT = 0x1,
        CHUNK_VALUE = 0x2,
        CHUNK_FILTER_OWNED_VALUE = 0x4
    }

    public enum CHUNK_BREAKTYPE {
        CHUNK_NO_BREAK = 0,
        CHUNK_EOW = 1,
        CHUNK_EOS = 2,
        CHUNK_EOP = 3,
        CHUNK_EOC = 4
    }

    public enum IFilterReturnCodes : uint {
        S_OK = 0,
        E_ACCESSDENIED = 0x80070005,
        E_HANDLE = 0x80070006,
        E_INVALIDARG = 0x80070057,
        E_OUTOFMEMORY = 0x8007000E,
        E_NOTIMPL = 0x80004001,
        E_FAIL = 0x80000008,
        FILTER_E_PASSWORD = 0x8004170B,
        FILTER_E_UNKNOWNFORMAT = 0x8004170C,
        FILTER_E_NO_TEXT = 0x80041705,
        FILTER_E_NO_VALUES = 0x80041706,
        FILTER_E_END_OF_CHUNKS = 0x80041700,
        FILTER_E_NO_MORE_TEXT = 0x80041701,
        FILTER_E_NO_MORE_VALUES = 0x80041702,
        FILTER_E_ACCESS = 0x80041703,
        FILTER_W_MONIKER_CLIPPED = 0x00041704,
        FILTER_E_EMBEDDING_UNAVAILABLE = 0x80041707,
        FILTER_E_LINK_UNAVAILABLE = 0x80041708,
        FILTER_S_LAST_TEXT = 0x00041709,
        FILTER_S_LAST_VALUES = 0x0004170A
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROPSPEC {
        public uint ulKind;
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FULLPROPSPEC {
        public Guid guidPropSet;
        public PROPSPEC psProperty;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILTERREGION {
        public uint idChunk;
        public uint cwcStart;
        public uint cwcExtent;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STAT_CHUNK {
        public uint idChunk;
        [MarshalAs(UnmanagedType.U4)] public CHUNK_BREAKTYPE breakType;
        [MarshalAs(UnmanagedType.U4)] public CHUNKSTATE flags;
        public uint locale;
        [MarshalAs(UnmanagedType.Struct)] public FULLPROPSPEC attribute;
        public uint idChunkSource;
        public uint cwcStartSource;
        public uint cwcLenSource;
    }
}
