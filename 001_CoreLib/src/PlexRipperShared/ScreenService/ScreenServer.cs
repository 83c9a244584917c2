/*
 * Serves script-generated pages over a remoting transport. GetPage creates a fresh
 * AlertScriptHelper per request and fills an argument dictionary with registered add-ins, helper
 * callbacks and request data. It then loads the page source through the ContextEditor and renders
 * it with a new DialogLoader. Scripts call back into the helper to set metadata or merge trait
 * trees; the helper stores these in the result and writes them into the template's value store.
 * Output that is empty or one character long redirects to a fallback page, and settings the script
 * never set are filled in afterwards.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using MetaUI;
using Newtonsoft.Json;
using Remoting;

namespace ScreenService
{
	public class ScreenServer : RemotableService, IScreenService
	{
		/// <summary>
		/// Per-request state shared between GetPage and the script callbacks; one instance serves a
		/// single render.
		/// </summary>
		protected internal class AlertScriptHelper
		{
			protected internal CoreLib.PartitionTable Result;
			protected internal bool MetaDataSet;
			protected internal CoreLib.ContextEditor _loader;
			protected internal string pageName;
			protected internal CoreLib.DialogLoader template;
			protected internal IScreenRequest request;
			protected internal TraitTree Traits;
			public AlertScriptHelper()
			{
			}
			/// <summary>
			/// A null argument falls back to the shared ActivityDesigner.propStoreLength value. The
			/// settings are written to the template under the same key GetPage used for the
			/// request's settings. MetaDataSet then stops GetPage from overwriting them.
			/// </summary>
			public void SetMetaData( object data )
			{
				if( data == null )
				{
					Result.EditableSettings = CoreLib.ActivityDesigner.propStoreLength;
				}
				else
				{
					Result.EditableSettings = new MetaSettings( data );
				}
				template.propStoreLength.SetValue( CoreLib.MenuItemInfo.JoinDisk(1261), Result.EditableSettings );
				MetaDataSet = true;
			}

			public void MergeTraitsFromFile(string Filename, string mergePath)
			{
				string str = _loader.UpdateOptions( Filename );
				MergeTraitsFromString( str, mergePath );
			}

			/// <summary>
			/// The first call parses a whole tree and attaches Result.EditableSettings, so
			/// SetMetaData should run earlier if the tree needs those settings. Later calls parse a
			/// partial tree and merge it under the node at mergePath, or under
			/// AssistantCollection._tr when mergePath is empty. Byte-order marks and zero-width
			/// spaces at either end are trimmed before parsing.
			/// </summary>
			public void MergeTraitsFromString(string traitStr, string mergePath)
			{
				if( Traits == null )
				{
					traitStr = traitStr.Trim( new char[]{ '\uFEFF', '\u200B' } );
					Traits = JsonConvert.DeserializeObject<TraitTree>( traitStr );
					Traits.Settings = Result.EditableSettings;
				}
				else
				{
					Trait partialTreeRoot = CoreLib.AssistantCollection._tr;
					if( !string.IsNullOrEmpty( mergePath ) )
					{
						partialTreeRoot = Traits.Root[mergePath];
					}
					traitStr = traitStr.Trim( new char[]{ '\uFEFF', '\u200B' } );
					TraitTree partialTree = JsonConvert.DeserializeObject<TraitTree>( traitStr );
					partialTree.Settings = Result.EditableSettings;
					Traits.MergeTraits( partialTree, partialTreeRoot, false );
				}
				// Written under the same key GetPage uses for the initial traits root, so scripts
				// see the merged tree in place of the earlier value.
				var result = template.propStoreLength.SetValue( CoreLib.MenuItemInfo.JoinDisk(1143), Traits.Root );
			}
		}

		/// <summary>
		/// Fixed values and per-request factories added to every script's arguments. A key that
		/// repeats another add-in or a built-in entry makes Dictionary.Add throw.
		/// </summary>
		public Dictionary<string, object> ScriptAddins = new Dictionary<string, object>();
		public Dictionary<string, Func<object>> ScriptAddinSetters = new Dictionary<string, Func<object>>();
		public event CoreLib.PackageStream OnScriptAboutToLoad;
		private CoreLib.ContextEditor _loader;

        public ScreenServer( CoreLib.ContextEditor loader, IServerTransport transport ) : base( transport, global::CoreLib.MenuItemInfo.JoinDisk(1459), true )
		{
			_loader = loader;
		}

		public CoreLib.ContextEditor ResourceLoader
		{
			get
			{
				return _loader;
			}
		}

		public bool DebugEnabled { get; set; }

		public IScreenResponse DoAction( IScreenRequest request )
		{
			return GetPage( request );
		}

		public IScreenResponse GetPage( IScreenRequest request )
		{
			var helper = new AlertScriptHelper();
			helper.Result = new CoreLib.PartitionTable();
			helper.request = request;
			helper.MetaDataSet = false;
			helper.pageName = Path.GetFileNameWithoutExtension( request.Page );
			helper._loader = _loader;

			var args = new Dictionary<string, object>();
			ScriptAddins
				.ToList()
				.ForEach( x =>
				{
					args.Add( x.Key, x.Value );
				} );

			ScriptAddinSetters
				.ToList()
				.ForEach( x =>
				{
					// Each setter runs here, once per request, so each render gets a fresh value.
					args.Add( x.Key, x.Value() );
				} );
			// Traits is still null on a new helper, so this entry starts as null.
			args.Add( global::CoreLib.MenuItemInfo.JoinDisk(1143), helper.Traits == null ? null : helper.Traits.Root );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1156), new Action<string, string>( helper.MergeTraitsFromFile ) );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1195), new Action<string, string>( helper.MergeTraitsFromString ) );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1238), new Action<object>( helper.SetMetaData ) );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1261), request.EditableSettings );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1278), request.WorkingStateData );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1303), request.WorkingStateData );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1312), request.RequestParams ?? new ExpandoObject() );
			args.Add( CoreLib.MenuItemInfo.JoinDisk(1325), CoreLib.ResourceEditor.aal );
			
			// Alert pages skip interface enumeration. Other pages get a default entry first and
			// then the active interfaces, with enumeration errors discarded by the empty handler.
			if( !request.ForAlerts )
			{
				var interfaces = new List<CoreLib.StubTree>{ new Seldevel.PacketGenerator.DefaultNetworkInterfaceData() };
				interfaces.AddRange( global::CoreLib.NetworkInterfaceMonitor.GetActiveInterfaces( ex => { } ) );
				args.Add( CoreLib.MenuItemInfo.JoinDisk(1348), interfaces );
			}

			helper.template = new CoreLib.DialogLoader( DebugEnabled );

			// A page with no extension is treated as a folder and has a default file name
			// appended. A null page becomes just that name.
			if( string.IsNullOrEmpty( Path.GetExtension( request.Page ?? "" ) ) )
			{
				request.Page = Path.Combine( request.Page ?? "", global::CoreLib.MenuItemInfo.JoinDisk(1383) );
			}

			string src = _loader.UpdateOptions( request.Page );
			// Raised after the source is loaded and before rendering. It hands subscribers the
			// template's script engine, the loader and the template's JoinDisk.
			this.OnScriptAboutToLoad?.Invoke( helper.template.propStoreLength.JintEngine, _loader, helper.template.JoinDisk );
			helper.Result.HTML = helper.template.GenerateAction( request.Page, src, args, _loader );
			helper.Result.WorkingStateData = request.WorkingStateData;
			// The request object itself is changed before the retry, so the caller sees the
			// fallback page name afterwards.
			if( string.IsNullOrEmpty( helper.Result.HTML ) || helper.Result.HTML.Length <= 1 )
			{
				request.Page = CoreLib.MenuItemInfo.JoinDisk(1406);
				return GetPage( request );
			}

			// If the script never called SetMetaData, the request's settings are reused and the
			// traits are serialized as JSON. If the request has no settings, SetMetaData(null)
			// applies the shared default.
			if( !helper.MetaDataSet )
			{
				if( request.EditableSettings != null )
				{
					helper.Result.EditableSettings = request.EditableSettings;
					helper.Result.SerializedTraits = JsonConvert.SerializeObject( helper.Traits );
					helper.MetaDataSet = true;
				}
				else
				{
					helper.SetMetaData( request.EditableSettings );
				}
			}
			return helper.Result;
		}

		/// <summary>
		/// Binary and text resources are read through different loader methods, with no extra
		/// handling here.
		/// </summary>
		public byte[] GetBinaryResource( string resource )
		{
			return _loader.SelectDockingPane( resource );
		}

		public string GetStringResource( string resource )
		{
			return _loader.UpdateOptions( resource );
		}
	}
}
