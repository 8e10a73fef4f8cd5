/*
 * Holds a named, owned list of ResultItem entries with its sharing settings, and notifies bound
 * listeners of edits. Every property setter returns early when the new value equals the stored
 * one; otherwise it stores the value and calls RaisePropertyChanged, where CallerMemberName
 * supplies the property's own name, such as "Owner".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static Allanex.Client.LibTools;
using ProtoBuf;

namespace Allanex.Client
{
	[Serializable]
	[ProtoContract]
	public sealed class AllanexPedia : INotifyPropertyChanged
	{
		public AllanexPedia()
		{

		}

		private string _name;

		/// <summary>
		/// ProtoMember numbers are protobuf-net wire tags, so changing or reusing one makes data
		/// that is already serialized load into the wrong member.
		/// </summary>
		[ProtoMember(5)]
		public string Name {
			get => _name;
			set {
				if (value == _name)
					return;

				_name = value;
				RaisePropertyChanged(this);
			}
}

		private string _owner;

		[ProtoMember(6)]
		public string Owner {
			get => _owner;
			set {
				if (value == _owner)
					return;

				_owner = value;
				RaisePropertyChanged(this);
			}
		}

		private RangeObservableCollection<ResultItem> _nogglepediaList = new RangeObservableCollection<ResultItem>();

		[ProtoMember(7)]
		public RangeObservableCollection<ResultItem> NogglepediaList {
			get => _nogglepediaList;
			set {
				// This is a reference comparison. Adding or removing items in the existing
				// collection raises nothing here; only assigning a different collection instance
				// does.
				if (value == _nogglepediaList)
					return;

				_nogglepediaList = value;
				RaisePropertyChanged(this);
			}
		}

		private bool _isShared;

		[ProtoMember(8)]
		public bool IsShared {
			get => _isShared;
			set {
				if (value == _isShared)
					return;

				_isShared = value;
				RaisePropertyChanged(this);
			}
		}

		private List<string> _sharedWith;

		[ProtoMember(9)]
		public List<string> SharedWith {
			get => _sharedWith;
			set {
				if (value == _sharedWith)
					return;

				_sharedWith = value;
				RaisePropertyChanged(this);
			}
		}

		private string _description;

		[ProtoMember(10)]
		public string Description {
			get => _description;
			set {
				if (value == _description)
					return;

				_description = value;
				RaisePropertyChanged(this);
			}
		}

		private bool _useAutoInvite;

		[ProtoMember(11)]
		public bool UseAutoInvite {
			get => _useAutoInvite;
			set {
				if (value == _useAutoInvite)
					return;

				_useAutoInvite = value;
				RaisePropertyChanged(this);
			}
		}

		private bool _hasUpdates;

		/// <summary>
		/// HasUpdates has no ProtoMember tag, so protobuf-net never writes it, and it keeps its
		/// default of false after deserialization.
		/// </summary>
		public bool HasUpdates {
			get => _hasUpdates;
			set {
				if (value == _hasUpdates)
					return;

				_hasUpdates = value;
				RaisePropertyChanged(this);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public void RaisePropertyChanged( object sender, [CallerMemberName] string propertyName = null ) => PropertyChanged?.Invoke( sender, new PropertyChangedEventArgs( propertyName ) );
	}
}
