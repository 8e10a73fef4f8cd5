/*
 * Carries a refresh token and service resource id as a protobuf-net serializable contract.
 */
using System;

namespace Allanex.Indexing.Index.OneDriveBusiness
{
    [ProtoBuf.ProtoContract]
    public class OneDriveToken
    {
        
        /// <summary>
        /// Changing these tag numbers breaks reading tokens that were serialized earlier.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string refreshToken { get; set; }
        [ProtoBuf.ProtoMember(2)]
        public string serviceResourceId { get; set; }
    }
}
