using System.Collections.Generic;
using ProtoBuf;

namespace Allanex.Indexing.Index.OneDrive
{
    /// <summary>
    /// The delta links of the indexed folders ("root" or the folder id), kept in the library folder between runs.
    /// </summary>
    [ProtoContract]
    public class OneDriveSyncTokenStore
    {
        [ProtoMember(1)]
        public Dictionary<string, string> SyncToken { get; set; }
    }
}
