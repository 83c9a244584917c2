/*
 * Carries a screen request across a remoting boundary: a page name, editable settings, working
 * state and request parameters. BeforeSerialize flattens the dynamic objects and settings into
 * string properties, and AfterDeserialize rebuilds them from those strings. A sender should
 * therefore call the first and a receiver the second. OutlineInfo is the client-side proxy: it
 * forwards each IScreenService call by member name to the remote service.
 */
using System;
using System.Dynamic;
using System.Linq;

using MetaUI;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Remoting;

using ScreenService;

namespace CoreLib
{
	[ConstructClass( ConstructType.AsyncInvoke )]
	public class ToolboxCollection : IScreenRequest
	{
		private string _Page;
		private string _SerializedEditableSettings;
		private MetaSettings _EditableSettings;
		private string _SerializedWorkingStateData;
		/// <summary>
		/// Starts as an empty object rather than null, so BeforeSerialize writes an empty JSON
		/// object unless a caller assigns null.
		/// </summary>
		private ExpandoObject _WorkingStateData = new ExpandoObject();
		public ToolboxCollection( )
		{
		}
		public string Page
		{
			get
			{
				return _Page;
			}
			set
			{
				_Page = value;
			}
		}
		public string SerializedEditableSettings
		{
			get
			{
				return _SerializedEditableSettings;
			}
			set
			{
				_SerializedEditableSettings = value;
			}
		}
		public MetaSettings EditableSettings
		{
			get
			{
				return _EditableSettings;
			}
			set
			{
				_EditableSettings = value;
			}
		}
		public string SerializedWorkingStateData
		{
			get
			{
				return _SerializedWorkingStateData;
			}
			set
			{
				_SerializedWorkingStateData = value;
			}
		}
		public ExpandoObject WorkingStateData
		{
			get
			{
				return _WorkingStateData;
			}
			set
			{
				_WorkingStateData = value;
			}
		}
		private string _SerializedRequestParams;
		public string SerializedRequestParams
		{
			get
			{
				return _SerializedRequestParams;
			}
			set
			{
				_SerializedRequestParams = value;
			}
		}

		private ExpandoObject _RequestParams;
		public ExpandoObject RequestParams
		{
			get
			{
				return _RequestParams;
			}
			set
			{
				_RequestParams = value;
			}
		}

		/// <summary>
		/// Calls Contains directly on Page, so Page must be set before this is read. The match is
		/// case-sensitive.
		/// </summary>
		public bool ForAlerts
		{
			get
			{
				return Page.Contains( "specialpages" );
			}
		}

		/// <summary>
		/// Null objects become empty strings, which AfterDeserialize treats as "nothing to
		/// rebuild". EditableSettings uses its own Serialize(false) format instead of JSON.
		/// </summary>
		public void BeforeSerialize( )
		{
			var ec = new ExpandoObjectConverter();
			if( this.WorkingStateData != null )
			{
				SerializedWorkingStateData = JsonConvert.SerializeObject( this.WorkingStateData, new JsonConverter[]{ ec } );
			}
			else
			{
				SerializedWorkingStateData = string.Empty;
			}
			if( this.RequestParams != null )
			{
				SerializedRequestParams = JsonConvert.SerializeObject( this.RequestParams, new JsonConverter[]{ ec } );
			}
			else
			{
				SerializedRequestParams = string.Empty;
			}

			if( this.EditableSettings != null )
			{
				SerializedEditableSettings = this.EditableSettings.Serialize( false );
			}
			else
			{
				SerializedEditableSettings = string.Empty;
			}
		}

		/// <summary>
		/// The ExpandoObjectConverter makes nested JSON objects come back as ExpandoObject, so
		/// their members stay reachable dynamically. An empty string leaves WorkingStateData and
		/// RequestParams at their current values, while EditableSettings is explicitly reset to
		/// null.
		/// </summary>
		public void AfterDeserialize( )
		{
			var ec = new ExpandoObjectConverter();
			if( !string.IsNullOrEmpty( SerializedWorkingStateData ) )
			{
				WorkingStateData = JsonConvert.DeserializeObject<ExpandoObject>( SerializedWorkingStateData, new JsonConverter[]{ ec } );
			}
			if( !string.IsNullOrEmpty( SerializedRequestParams ) )
			{
				RequestParams = JsonConvert.DeserializeObject<ExpandoObject>( SerializedRequestParams, new JsonConverter[]{ ec } );
			}
			if( !string.IsNullOrEmpty( SerializedEditableSettings ) )
			{
				EditableSettings = MetaSettings.Deserialize( SerializedEditableSettings );
			}
			else
			{
				EditableSettings = null;
			}
		}
	}
	/// <summary>
	/// Each method packs its arguments into an object array and sends them with the member name
	/// taken from the lambda. It returns the remote result as the declared type.
	/// </summary>
	public class OutlineInfo : Remotable, IScreenService
	{
		public OutlineInfo( string objName, IClientTransport transport ) : base( objName, transport ) {}
		public IScreenResponse GetPage( IScreenRequest request )
		{
			return base.DoRemoteFunction<IScreenResponse>( base.GetMemberName((ref OutlineInfo x) => x.GetPage), new object[] { request } );
		}
		public IScreenResponse DoAction( IScreenRequest request )
		{
			return base.DoRemoteFunction<IScreenResponse>( base.GetMemberName((ref OutlineInfo x) => x.DoAction), new object[] { request } );
		}
		public byte[] GetBinaryResource( string resourceName )
		{
			return base.DoRemoteFunction<byte[]>( base.GetMemberName((ref OutlineInfo x) => x.GetBinaryResource), new object[] { resourceName } );
		}
		public string GetStringResource( string resourceName )
		{
			return base.DoRemoteFunction<string>( base.GetMemberName((ref OutlineInfo x) => x.GetStringResource), new object[] { resourceName } );
		}
	}
}
