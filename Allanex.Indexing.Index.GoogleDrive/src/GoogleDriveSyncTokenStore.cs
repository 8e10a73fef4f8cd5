/*
 * Holds one sync token string as a protobuf-net serializable message.
 */
using System;
using ProtoBuf;

namespace Allanex.Indexing.Index.GoogleDrive
{
  [ProtoContract]
  public class GoogleDriveSyncTokenStore
  {
    /// <summary>
    /// Tag 1 identifies this field in serialized data.
    /// </summary>
    [ProtoMember(1)]
    public string SyncToken { get; set; }
  }
}
