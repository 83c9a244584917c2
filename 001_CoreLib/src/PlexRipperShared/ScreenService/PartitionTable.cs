using System.Dynamic;
using MetaUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Remoting;
using ScreenService;

namespace CoreLib
{
	/// <summary>
	/// A rendered screen: its HTML, traits, editable settings and working state.
	/// </summary>
	[ConstructClass( ConstructType.All )]
	public class PartitionTable : IScreenResponse
	{
		public string HTML { get; set; }

		public string SerializedTraits { get; set; }

		public string SerializedEditableSettings { get; set; }

		public string SerializedWorkingStateData { get; set; }

		public MetaSettings EditableSettings { get; set; }

		public ExpandoObject WorkingStateData { get; set; }

		public void BeforeSerialize( )
		{
			SerializedWorkingStateData = WorkingStateData != null ? JsonConvert.SerializeObject( WorkingStateData, new ExpandoObjectConverter() ) : string.Empty;
			SerializedEditableSettings = EditableSettings != null ? EditableSettings.Serialize( false ) : string.Empty;
		}

		public void AfterDeserialize( )
		{
			WorkingStateData = !string.IsNullOrEmpty( SerializedWorkingStateData ) ? JsonConvert.DeserializeObject<ExpandoObject>( SerializedWorkingStateData, new ExpandoObjectConverter() ) : null;
			EditableSettings = !string.IsNullOrEmpty( SerializedEditableSettings ) ? MetaSettings.Deserialize( SerializedEditableSettings ) : null;
		}
	}
}
