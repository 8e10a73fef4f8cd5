using ProtoBuf;

namespace Allanex.Client
{
	/// <summary>
	/// What a queued pedia change asks of the backend.
	/// </summary>
	public enum actionType
	{
		UPLOADPEDIA,
		DELETEPEDIA,
		DELETEPEDIAITEM,
		INSERTITEM,
		REMOVEITEMSFORUSER,
		WITHDRAWUSERFROMSHAREDPEDIA
	}

	/// <summary>
	/// A pedia change waiting to be sent to the backend.
	/// </summary>
	[ProtoContract]
	public sealed class AllanexPediaNetworkQueueItem
	{
		[ProtoMember(1)]
		public actionType QueueAction;

		[ProtoMember(2)]
		public string PediaName;

		[ProtoMember(3)]
		public string PediaOwner;

		[ProtoMember(4)]
		public string PediaFilePath;

		[ProtoMember(5)]
		public string PediaSearchTerm;

		[ProtoMember(6)]
		public LibTools.ResultItem SearchResult;
	}

	/// <summary>
	/// The queue as saved to disk at exit.
	/// </summary>
	[ProtoContract]
	public sealed class AllanexPediaNetworkQueueArray
	{
		[ProtoMember(1)]
		public AllanexPediaNetworkQueueItem[] Qlist;
	}
}
