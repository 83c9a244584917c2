/*
 * Declares shared building blocks: callback delegate signatures, small enums, service and storage
 * interfaces, two structs with pointer fields, and many internal sealed classes that each hold one
 * internal static field. The holder classes have no methods, so a value stored in one of their
 * fields can be read by any code in this assembly, and each field keeps its type's default until
 * something assigns it. Several interfaces link up: DriveEventArgs returns AspectProvider
 * instances and exposes MenuItemService, GroupInvoker and PcitureFactory through properties, and
 * the MethodResolver delegate matches the signature of its SelectDockingPane method.
 */
using System;

namespace CoreLib
{
	/// <summary>
	/// A delegate only fixes a callback signature; any method taking a WindowList and a float and
	/// returning void can be assigned to it or combined into a multicast instance.
	/// </summary>
	public delegate void AspectSerializer(WindowList host, float latency);

	public delegate void AssemblyType(Seldevel.Licensing.ILicense license);

	/// <summary>
	/// Holder pattern used throughout: internal limits access to this assembly, and static gives
	/// one slot shared by every reader rather than one per instance, so the class never needs to be
	/// constructed.
	/// </summary>
	internal sealed class AssistantCollection
	{
		internal static MetaUI.Trait _tr;
	}

	public delegate void AssistantDictionary(Seldevel.Controller.IConfigurationChangedArgs args);

	public delegate void AssistantQueue(WindowList host, long updateNumber);

	public delegate void AssistantSet(Seldevel.Model.IHost host, int hop);

	internal sealed class AssistantToken
	{
		internal static NGraphics.IImageCanvas _canvas;
	}

	internal sealed class BitmapCollection
	{
		internal static DialogQueue _dialogQueue;
	}

	internal sealed class BitmapQueue
	{
		internal static Seldevel.Settings.LayoutInfo _layoutInfo;
	}

	/// <summary>
	/// Members come in matching shapes: JoinDisk returns ClientSettings and RemoveAspect accepts
	/// one, SelectDockingPane returns ServerSettings and OrderStub accepts one, and OpenStore
	/// returns MagHubClientSettings and SaveSolution accepts one.
	/// </summary>
	public interface BitmapSettings
	{
		Seldevel.Settings.ClientSettings JoinDisk();

		void RemoveAspect(Seldevel.Settings.ClientSettings clientSettings);

		Seldevel.Settings.LayoutInfo Allocate(Seldevel.Licensing.LicenseStatusMode licenseStatus);

		void OrderStub(Seldevel.Settings.ServerSettings serverSettings);

		Seldevel.Settings.ServerSettings SelectDockingPane();

		/// <summary>
		/// UpdateFunction and ViewBookmark have the same string-to-IMetaStuff signature, so only
		/// the method name tells them apart at a call site.
		/// </summary>
		Seldevel.Settings.IMetaStuff UpdateFunction(string name);

		Seldevel.Settings.IMetaStuff ViewBookmark(string name);

		Seldevel.Settings.ServerConfiguration OpenStub(string name);

		Seldevel.Settings.ServerConfiguration LoadSolution();

		Seldevel.Settings.IBaseConfiguration[] GenerateAction();

		string ReplaceControl();

		Seldevel.Controller.MagHubClientSettings OpenStore();

		void SaveSolution(Seldevel.Controller.MagHubClientSettings settings);

		void UpdateOptions(string value);
	}

	internal sealed class BitmapSite
	{
		internal static System.Diagnostics.StackTrace[] _stackTraces;
	}

	internal sealed class BookmarkDesigner
	{
		internal static SelectionHelper _selection;
	}

	internal sealed class BookmarkInvoker
	{
		internal static System.Reflection.MethodInfo _methodInfo;
	}

	/// <summary>
	/// Without explicit values the members count from zero, so propStoreLength is 0 and activeData
	/// is 1; casting any other int to this enum still compiles and yields an unnamed value.
	/// </summary>
	public enum BookmarkLayout
	{
		propStoreLength,
		activeData
	}

	internal sealed class BookmarkSite
	{
		internal static System.Collections.Generic.Dictionary<string, string> _newFileMap;
	}

	internal sealed class BookmarkType
	{
		internal static System.Collections.Generic.IEnumerator<System.Exception> _enumerator;
	}

	internal sealed class BuilderAttribute
	{
		internal static AspectProvider _hopDataCollectionProcessor;
	}

	internal sealed class BuilderCollection
	{
		internal static System.Collections.Generic.IEnumerator<MagHubShared.Messaging.Messages.SentinelMessages.BatchUpdateMessage> _messagesBuffer;
	}

	internal sealed class BuilderSettings
	{
		internal static AspectOptions _options;
	}

	internal sealed class BuilderType
	{
		internal static Version _osVer;
	}

	/// <summary>
	/// Takes a List of session ID strings; DriveEventArgs declares its OrderStub event with this
	/// type.
	/// </summary>
	public delegate void ClientAttribute(System.Collections.Generic.List<string> sessionIDs);

	public delegate void ClientConverter(Seldevel.Controller.ITraceIntervalChangedArgs interval);

	public delegate void ClientHelper(Seldevel.Controller.ITargetHostChangedArgs args);

	internal sealed class ClientQueue
	{
		internal static System.Collections.Generic.IEnumerable<string> _hopRefModelNames;
	}

	internal sealed class ClientService
	{
		internal static Mustache.FormatCompiler _formatCompiler;
	}

	internal sealed class CommandInvoker
	{
		internal static System.Collections.Generic.IEnumerator<WindowTable> _hopLabelEnumerator;
	}

	internal sealed class CommandLayout
	{
		internal static System.Net.NetworkInformation.NetworkInterface[] _networkInterfaces;
	}

	internal sealed class CommandQueue
	{
		internal static System.IO.MemoryStream _stream;
	}

	internal sealed class CommandSerializer
	{
		internal static Seldevel.Model.IProgressInfo _progress;
	}

	internal sealed class ComponentCollection
	{
		internal static FormTable _formTable;
	}

	internal sealed class ComponentOptions
	{
		internal static WindowList[] _list;
	}

	/// <summary>
	/// Flags enum with values 0, 1 and 2, so members combine bitwise: activeData | firstContainer
	/// is 3. Because propStoreLength is 0, HasFlag(ComponentQueue.propStoreLength) returns true for
	/// every value.
	/// </summary>
	[System.FlagsAttribute]
	public enum ComponentQueue
	{
		propStoreLength = 0,
		activeData = 1,
		firstContainer = 2
	}

	internal sealed class ComponentScope
	{
		internal static System.IO.Compression.DeflateStream _stream;
	}

	internal sealed class ComponentStream
	{
		internal static System.Collections.Generic.IEnumerator<SelectionHelper> _enumerator;
	}

	internal sealed class ConditionOptions
	{
		internal static System.Action _action;
	}

	internal sealed class ConditionSet
	{
		internal static NGraphics.Brush _brush;
	}

	internal sealed class ConditionSettings
	{
		internal static PageProvider _pageProvider;
	}

	internal sealed class ConditionToken
	{
		internal static System.Collections.Generic.IEnumerator<DiskResolver.IconSet> _enumerator;
	}

	internal sealed class ConfigSet
	{
		internal static Seldevel.Persistence.Squad _squad;
	}

	internal sealed class ConfigSite
	{
		internal static Seldevel.Model.IHost _host;
	}

	internal sealed class ConnectionDesigner
	{
		internal static System.Net.IPAddress source;
	}

	internal sealed class ContextEventArgs
	{
		internal static System.Exception _exception;
	}

	/// <summary>
	/// When a caller omits limit, the compiler writes -1 into that call site, so a change to this
	/// default takes effect for a caller only after it is recompiled.
	/// </summary>
	public interface ContextFactory
	{
		System.Threading.Tasks.Task<byte[]> JoinDisk(string value, Seldevel.Licensing.ILicense license, int limit = -1);
	}

	internal sealed class ContextService
	{
		internal static byte[] m_signature;
	}

	internal sealed class ContextSet
	{
		internal static object[] _items;
	}

	internal sealed class ContextTree
	{
		internal static PaneContext _paneContext;
	}

	public delegate void ControlList(System.Action action);

	public delegate void ControlManager(Seldevel.Licensing.ILicense license);

	internal sealed class ControlSite
	{
		internal static System.Collections.Generic.List<Seldevel.Model.IComment> _comment;
	}

	internal sealed class ControlToken
	{
		internal static AngleSharp.Html.Dom.IHtmlTextAreaElement _textArea;
	}

	internal sealed class DatabaseEventArgs
	{
		internal static System.Action<Seldevel.Alerts.Actions.AttachToken> _attachHandler;
	}

	/// <summary>
	/// Members are 0, 1 and 2; IconResolver and PaneStream both take a value of this type as their
	/// state argument.
	/// </summary>
	public enum DatabaseFactory
	{
		propStoreLength,
		activeData,
		firstContainer
	}

	public delegate void DatabaseService(System.Exception exception);

	internal sealed class DatabaseStack
	{
		internal static System.Collections.Generic.List<string> _list;
	}

	public delegate void Deployment(Seldevel.Controller.IHostHasAlertChangedArgs args);

	public delegate void DeploymentDictionary();

	internal sealed class DeploymentStream
	{
		/// <summary>
		/// A TPL Dataflow BufferBlock is a FIFO block: SsdpDevice items posted to it are received
		/// in the order they were posted.
		/// </summary>
		internal static System.Threading.Tasks.Dataflow.BufferBlock<SsdpRadar.SsdpDevice> inputBlock;
	}

	internal sealed class DeviceAttribute
	{
		internal static System.Diagnostics.Process process;
	}

	internal sealed class DeviceDesigner
	{
		internal static DatabaseDesigner _database;
	}

	internal sealed class DeviceSet
	{
		internal static Seldevel.Controller.IHostEvents _hostEvents;
	}

	public delegate void Dialog(Seldevel.Controller.IAggregationProcessState args);

	public delegate void DialogScope(Seldevel.Model.INextTraceStartedEventArgs args);

	/// <summary>
	/// Seven members numbered 0 through 6, with logMap as 6; FunctionManager exposes one through
	/// PP2Platform. Inside namespace CoreLib this enum takes precedence over System.IO.Directory
	/// for unqualified references, so code here that needs the file-system class has to qualify it.
	/// </summary>
	public enum Directory
	{
		propStoreLength,
		activeData,
		firstContainer,
		sessionCache,
		childUri,
		activeCancel,
		logMap
	}

	/// <summary>
	/// TConnection is declared covariant, which is allowed because it appears only as the argument
	/// of Action and Func callbacks, and a contravariant delegate's parameter counts as an output
	/// position. For example, a DirectoryToken&lt;SqliteConnection&gt; can be used where a
	/// DirectoryToken&lt;IDbConnection&gt; is expected.
	/// </summary>
	public interface DirectoryToken<out TConnection> where TConnection : System.Data.IDbConnection
	{
		void RemoveAspect(System.Action<TConnection> action);

		void Allocate(System.Action<TConnection> action);

		/// <summary>
		/// The generic overloads return TResult, the callback's own return type, so a caller can
		/// compute a value from the TConnection it is handed and get it back directly.
		/// </summary>
		TResult Allocate<TResult>(System.Func<TConnection, TResult> func);
		TResult JoinDisk<TResult>(System.Func<TConnection, TResult> func);

		void JoinDisk(System.Action<TConnection> action);
	}

	internal sealed class DirectoryType
	{
		internal static ICSharpCode.SharpZipLib.Zip.ZipFile _zipFile;
	}

	internal sealed class DiskLayout
	{
		internal static PathLoader _pathLoader;
	}

	internal sealed class DiskList
	{
		internal static Seldevel.PacketGenerator.PacketGenInfo m_packetGenInfo;
	}

	internal sealed class DiskScope
	{
		internal static System.Collections.Generic.IEnumerator<QueueSet> _enumerator;
	}

	internal sealed class DockingPaneCollection
	{
		internal static Seldevel.PacketGenerator.PacketInformation[] _packetInformationList;
	}

	public delegate void DockingPaneHelper(Seldevel.PacketGenerator.PacketInformation packet);

	public delegate void DockingPaneSet(string summaryUniqueID, string newName);

	public delegate void DockingPaneSite(Seldevel.Model.IHostNameResolutionArgs args);

	internal sealed class DomainLayout
	{
		internal static Icon _icon;
	}

	internal sealed class DomainSettings
	{
		internal static QueueSet[] _sampleSets;
	}

	internal sealed class DomainTree
	{
		internal static System.Threading.Tasks.Task _updatedUITask;
	}

	/// <summary>
	/// Its methods key on a sessionID string, and two of them return AspectProvider; the three
	/// properties hand out the MenuItemService, GroupInvoker and PcitureFactory contracts declared
	/// alongside.
	/// </summary>
	public interface DriveEventArgs : System.IDisposable
	{
		event System.Action<System.Exception> JoinDisk;

		AspectProvider ClearMenuItem(string sessionID, bool newlyPersisted);

		/// <summary>
		/// Only sessionID and target are required; omitted arguments take the listed defaults, with
		/// both hub IDs 0 and mode CollectorMode.Local, and those defaults are compiled into each
		/// caller.
		/// </summary>
		AspectProvider UpdateOptions
		(
			string sessionID,
			string target,
			string magnetoID = "",
			string sentinelID = "",
			long hubSessionID = 0L,
			long hubSentinelID = 0L,
			Seldevel.Controller.CollectorMode mode = Seldevel.Controller.CollectorMode.Local
		);

		Seldevel.Persistence.ISessionSnapshot[] LoadSolution();

		long GenerateAction(string sessionID);

		Seldevel.Persistence.ISessionSyncState[] OpenStore(string value);

		Seldevel.Persistence.ISessionSnapshot[] ReplaceControl(string sessionID);

		bool OpenStub();

		ConnectionOptions UpdateFunction(string sessionID);

		void DeleteCommand(int count);

		string SaveSolution(string sessionID);

		MenuItemService AlertConfigStorage
		{
			get;
		}

		GroupInvoker SquadStorage
		{
			get;
		}

		PcitureFactory AggregateSampleRequests
		{
			get;
		}

		/// <summary>
		/// RemoveAspect and Allocate each carry one session ID string through PcitureStack, while
		/// OrderStub passes a whole list of IDs through ClientAttribute.
		/// </summary>
		event PcitureStack RemoveAspect;
		event PcitureStack Allocate;
		event ClientAttribute OrderStub;

		string[] ViewBookmark();

		/// <summary>
		/// Its parameter list matches MethodResolver exactly, so this method converts to a
		/// MethodResolver delegate with no wrapper.
		/// </summary>
		void SelectDockingPane(MenuItemManager persist, DiskCollection session, bool newlyPersisted);
	}

	internal sealed class DriveHelper
	{
		internal static System.Action<System.Exception> _exceptionHandler;
	}

	public delegate void DriveInvoker(string message, System.Exception e);

	internal sealed class DriveToken
	{
		internal static System.AggregateException _error;
	}

	internal sealed class EditorEditor
	{
		internal static PluginHelper _pluginHelper;
	}

	internal sealed class EditorFactory
	{
		internal static Seldevel.Controller.ICollectorSessionData _sessionData;
	}

	internal sealed class EditorSerializer
	{
		internal static StreamService _data;
	}

	internal sealed class EditorSettings
	{
		internal static System.Threading.Tasks.Task<Seldevel.Licensing.ILicense> _licenseTask;
	}

	internal sealed class EmulatorEditor
	{
		internal static System.Threading.Tasks.Task<string> _task;
	}

	public delegate void EmulatorLoader(Seldevel.Model.ITraceEventArgs args);

	internal sealed class EmulatorSet
	{
		internal static System.Collections.Generic.IEnumerable<Seldevel.Controller.ClientSentinelInfo> _sentinels;
	}

	internal sealed class EmulatorTable
	{
		internal static Utils.NetworkLayoutConfigToken m_result;
	}

	internal sealed class FileContext
	{
		internal static System.OperationCanceledException _cancelException;
	}

	/// <summary>
	/// Named FileInfo, this holder takes precedence over System.IO.FileInfo for unqualified
	/// references inside namespace CoreLib.
	/// </summary>
	internal sealed class FileInfo
	{
		internal static TextFileInvoker _textFileInvoker;
	}

	internal sealed class FormDictionary
	{
		internal static System.Collections.Generic.IEnumerator<System.Linq.IGrouping<string, string>> _groupQueryEnumerator;
	}

	public delegate void FormInfo(Seldevel.Controller.ICollectorStatusEventArgs status);

	internal sealed class FormTree
	{
		internal static OptionsTable _optionsTable;
	}

	internal sealed class Function
	{
		internal static Seldevel.Model.IComment _comment;
	}

	/// <summary>
	/// The optional timeout defaults to default(TimeSpan), which is TimeSpan.Zero; when the
	/// delegate is invoked, this delegate type's default applies, not any default on the target
	/// method.
	/// </summary>
	public delegate void FunctionEditor(System.Action action, System.TimeSpan timeout = default(System.TimeSpan));

	public enum FunctionList
	{
		propStoreLength,
		activeData,
		firstContainer
	}

	/// <summary>
	/// All members are get-only; AboutInfo is an ActivatorQueue and PP2Platform uses the Directory
	/// enum declared alongside.
	/// </summary>
	public interface FunctionManager
	{
		Seldevel.Common.ProductOS ProductOS
		{
			get;
		}

		ActivatorQueue AboutInfo
		{
			get;
		}

		Directory PP2Platform
		{
			get;
		}

		string AppDataFolder
		{
			get;
		}

		string Allocate
		{
			get;
		}

		string JoinDisk
		{
			get;
		}

		string RemoveAspect
		{
			get;
		}
	}

	internal sealed class FunctionSerializer
	{
		internal static Seldevel.Model.IDataPointBuckets dataPointBuckets;
	}

	internal sealed class FunctionStack
	{
		internal static System.Func<string>[] _providers;
	}

	internal sealed class FunctionTree
	{
		internal static MacAddressVendorLookup.MacVendorBinaryReader _reader;
	}

	internal sealed class GroupAttribute
	{
		internal static Microsoft.Data.Sqlite.SqliteTransaction _transaction;
	}

	/// <summary>
	/// Overloads split by arity: ViewBookmark takes either an id or a name and an id, OpenStore
	/// takes either an id or an id, a name and an int, and most other members take a single int id.
	/// </summary>
	public interface GroupInvoker
	{
		Seldevel.Persistence.ISquad[] JoinDisk();

		void RemoveAspect(int id);

		void Allocate(Seldevel.Persistence.ISquad squad);

		Seldevel.Persistence.ISquad UpdateFunction(string name);

		Seldevel.Persistence.ISquadSession[] OrderStub(int id);

		void SelectDockingPane(Seldevel.Persistence.ISquadSession session);

		void ViewBookmark(int id);

		void ViewBookmark(string name, int id);

		void OpenStub(Seldevel.Persistence.ISquadSummary summary);

		void ReplaceControl(Seldevel.Persistence.ISquadSummaryEntry entry);

		void GenerateAction(int id);

		void OpenStore(int id);

		void OpenStore(int id, string name, int value);

		Seldevel.Persistence.ISquadSummary[] LoadSolution(int id);
	}

	public delegate void GroupLoader(object sender);

	internal sealed class GroupTable
	{
		internal static PathHelper _targetPath;
	}

	public delegate void GroupToken(Seldevel.Persistence.ISessionPersistenceUpdateArgs args);

	internal sealed class IconEditor
	{
		internal static System.Dynamic.ExpandoObject _propertyMapping;
	}

	/// <summary>
	/// A void* field requires unsafe code to be enabled for the project; because every field is
	/// unmanaged, the struct can be addressed through a pointer, as MenuItemEditor's entries field
	/// does.
	/// </summary>
	public struct IconInvoker
	{
		public unsafe void* propStoreLength;
		public int size;
	}

	internal sealed class IconManager
	{
		internal static MagHubShared.MagHubConfigUrl _magHubConfigUrl;
	}

	public delegate void IconResolver(DatabaseFactory state);

	internal sealed class IconToken
	{
		internal static Seldevel.Controller.CollectorProxy _collectorProxy;
	}

	public delegate void IconTree(Seldevel.Controller.IMaghubBetaMessageReceivedArgs args);

	public delegate void ImageAttribute(Seldevel.Controller.ISessionPersistenceModeChangedEventArgs args);

	public delegate void ImageCollection();

	internal sealed class ImageConverter
	{
		internal static QueueSet _sampleSet;
	}

	public delegate void ImageLoader(Seldevel.Controller.IMagnetoConnectionChangedArgs args);

	internal sealed class ImageProvider
	{
		internal static Seldevel.PacketGenerator.NetworkInterfaceData m_networkInterfaceData;
	}

	internal sealed class ImageSite
	{
		internal static Seldevel.PacketGenerator.IPacketGeneratorSettings _options;
	}

	public delegate void ImageStack(Seldevel.Model.ISettingsChangedEventArgs args);

	/// <summary>
	/// Returns a string built from an IconFactory sender and a TextFileEditor row; PaneSet stores
	/// TextFileEditor values of the same type.
	/// </summary>
	public delegate string LineDictionary(IconFactory sender, TextFileEditor row);

	internal sealed class LineInvoker
	{
		internal static System.Threading.Tasks.Task<bool> _task;
	}

	internal sealed class LineTable
	{
		internal static Seldevel.Controller.MagHubService _magHubService;
	}

	public interface Memory
	{
		float JoinDisk
		(
			SolutionContext context,
			string message
		);
	}

	/// <summary>
	/// Same signature as PartitionConverter.JoinDisk, taking an IPAddress and a bool and returning
	/// a string array, but this contract adds IDisposable and has no RemoveAspect.
	/// </summary>
	public interface MemoryEditor : System.IDisposable
	{
		string[] JoinDisk
		(
			System.Net.IPAddress ip,
			bool enabled
		);
	}

	internal sealed class MemoryFactory
	{
		/// <summary>
		/// Typed with SqliteConnection; because DirectoryToken is covariant, the same object also
		/// fits a DirectoryToken&lt;IDbConnection&gt; variable.
		/// </summary>
		internal static DirectoryToken<Microsoft.Data.Sqlite.SqliteConnection> _connectionProvider;
	}

	/// <summary>
	/// Extends NGraphics.IImage with an interlacing switch and a Save method that writes into a
	/// Stream the caller supplies.
	/// </summary>
	public interface MemorySet : NGraphics.IImage
	{
		void EnableInterlacing
		(
			bool enable
		);

		void Save
		(
			System.IO.Stream target
		);
	}

	public delegate void MemorySettings(Seldevel.Controller.ICollectorStatusEventArgs args);

	internal sealed class MemoryToken
	{
		internal static float[] _values;
	}

	internal sealed class MenuInvoker
	{
		internal static Microsoft.Data.Sqlite.SqliteDataReader _reader;
	}

	internal sealed class MenuItemDictionary
	{
		internal static System.IO.FileStream _stream;
	}

	/// <summary>
	/// C# structs default to sequential layout, so the declared field order is the order in memory;
	/// entries points at IconInvoker values, and reordering fields changes what any pointer-based
	/// reader finds at each offset.
	/// </summary>
	public struct MenuItemEditor
	{
		public unsafe void* propStoreLength;
		public uint flags;
		public unsafe IconInvoker* entries;
		public int entryCount;
		public System.IntPtr handle;
		public int activeData;
		public int firstContainer;
	}

	internal sealed class MenuItemEventArgs
	{
		internal static System.Reflection.PropertyInfo _property;
	}

	internal sealed class MenuItemLoader
	{
		/// <summary>
		/// Another BufferBlock, this one queuing TreeNodeProvider items in posting order.
		/// </summary>
		internal static System.Threading.Tasks.Dataflow.BufferBlock<TreeNodeProvider> m_inputBlock;
	}

	/// <summary>
	/// A callback that receives a SqliteConnection; DriveEventArgs.SelectDockingPane and
	/// MethodResolver both take one as their first argument, named persist.
	/// </summary>
	public delegate void MenuItemManager(Microsoft.Data.Sqlite.SqliteConnection connection);

	/// <summary>
	/// The first six methods take Alerts configuration objects and the next five take string IDs;
	/// OpenStore returns an AlertConfigCollections, SaveSolution takes a log entry plus an hours
	/// interval, and UpdateOptions yields log entries.
	/// </summary>
	public interface MenuItemService
	{
		void JoinDisk(Seldevel.Alerts.AlertComponentConfigBundle alertComponent);

		void RemoveAspect(Seldevel.Alerts.HostMaskAlertBinding hostMaskComponent);

		void Allocate(Seldevel.Alerts.SessionHostAlertBinding sessionMaskComponent);

		void OrderStub(Seldevel.Alerts.AlertConfig alertConfig);

		void UpdateFunction(Seldevel.Alerts.AlertConditionConfig alertConditionConfig);

		void SelectDockingPane(Seldevel.Alerts.AlertActionConfig alertActionConfig);

		void ViewBookmark(string alertID);

		void OpenStub(string hostMaskID);

		void LoadSolution(string sessionMaskID);

		void ReplaceControl(string conditionID);

		void GenerateAction(string actionID);

		Seldevel.Alerts.AlertConfigCollections OpenStore();

		void SaveSolution(Seldevel.Alerts.AlertLogEntry log, int hoursInterval);

		System.Collections.Generic.IEnumerable<Seldevel.Alerts.AlertLogEntry> UpdateOptions();
	}

	internal sealed class MenuItemSet
	{
		internal static System.Collections.Generic.IEnumerable<WindowList> _hosts;
	}

	internal sealed class MenuItemSettings
	{
		internal static EmulatorSettings _route;
	}

	internal sealed class MenuItemStack
	{
		internal static DriveList _list;
	}

	internal sealed class MenuProvider
	{
		internal static System.Collections.IList _summaries;
	}

	internal sealed class MethodAttribute
	{
		internal static Seldevel.ScriptedDOMPage.ControlHtmlElement _element;
	}

	internal sealed class MethodEditor
	{
		internal static System.Collections.Generic.List<MetaUI.MetaSetting> _settings;
	}

	public delegate void MethodResolver(MenuItemManager persist, DiskCollection session, bool newlyPersisted);

	public delegate void MethodTable();

	public interface NetworkSet
	{
		System.Collections.Generic.IList<ResourceSet> JoinDisk();
	}

	internal sealed class NodeCollection
	{
		internal static Seldevel.Controller.SentinelInfoWithSessionCounts _updatedLocalSentinelCounts;
	}

	internal sealed class NodeContext
	{
		internal static MetaUI.MetaSetting metaSetting;
	}

	internal sealed class NodeHelper
	{
		internal static System.Net.NetworkInformation.UnicastIPAddressInformation[] _unicastIpAddressInformationList;
	}

	internal sealed class NodeResolver
	{
		internal static System.Threading.Tasks.Task<System.Linq.ILookup<string, string>> _task;
	}

	internal sealed class OptionsConverter
	{
		internal static Microsoft.Data.Sqlite.SqliteConnection _connection;
	}

	public delegate void OptionsDictionary(Seldevel.Controller.IMagnetoSentinelOnlineStatusChangedArgs args);

	internal sealed class OutlineOptions
	{
		internal static System.Func<System.DateTime, string> _formatter;
	}

	public delegate void PackageContext(Seldevel.Model.IRouteChangeEventArgs args);

	internal sealed class PackageDictionary
	{
		internal static Seldevel.Alerts.HostMaskAlertBinding _binding;
	}

	public delegate void PackageEventArgs(Seldevel.Controller.ICommentChangeArgs args);

	public enum PackageInfo
	{
		propStoreLength,
		activeData
	}

	public delegate void PackageStream(Jint.Engine engine, ContextEditor loader, EditorToken result);

	internal sealed class PackageToken
	{
		internal static System.Collections.Generic.IEnumerator<System.Net.IPAddress> _addressEnumerator;
	}

	internal sealed class PageCollection
	{
		internal static ComponentContext _componentContext;
	}

	public delegate void PageContext(Seldevel.Controller.ISentinelLndDeviceDataArgs args);

	public enum PageEventArgs
	{
		propStoreLength,
		activeData,
		firstContainer
	}

	internal sealed class PageInfo
	{
		internal static string pageHtml;
	}

	internal sealed class PageInvoker
	{
		internal static MailKit.ITransferProgress _progress;
	}

	/// <summary>
	/// JoinDisk returns a byte array, RemoveAspect accepts one, and EncryptionKey is a read-only
	/// string.
	/// </summary>
	public interface PageQueue
	{
		byte[] JoinDisk();

		void RemoveAspect(byte[] data);
		string EncryptionKey { get; }
	}

	internal sealed class PageTable
	{
		internal static Seldevel.Model.IHostStatDef _statDef;
	}

	public interface PageToken
	{
		void JoinDisk();
	}

	public interface PaneContext : System.IDisposable
	{
		/// <summary>
		/// Takes destination and source addresses, maxTTL and flags as bytes so each is limited to
		/// 0 through 255, an int timeout, a payload array and a CancellationToken, and completes
		/// with a TreeNodeProvider.
		/// </summary>
		System.Threading.Tasks.Task<TreeNodeProvider> JoinDisk
		(
			System.Net.IPAddress dstAddr,
			System.Net.IPAddress srcAddr,
			byte maxTTL,
			byte flags,
			int timeout,
			byte[] payload,
			System.Threading.CancellationToken cancellationToken
		);

		// the subnet sweep's settings (GroupEditor)
		bool Cancel { get; }
		int DelayMS { get; }
		double TimeoutMS { get; }
		int RetryCount { get; }
		byte TreeNodeProviderOptions { get; }
		/// <summary>
		/// Returns the interface's own type, so one PaneContext can expose another.
		/// </summary>
		PaneContext Method { get; }
	}

	public delegate void PaneFactory(Seldevel.Controller.ISentinelOfflineNotificationArgs args);

	public delegate void PaneScope(QueueSet sampleSet, bool createdNewRoute);

	internal sealed class PaneSet
	{
		/// <summary>
		/// Holds a dictionary of the same type that the Plugin delegate passes as updatedRows.
		/// </summary>
		internal static System.Collections.Generic.Dictionary<int, TextFileEditor> _rows;
	}

	public delegate void PaneStream(Seldevel.Alerts.Alert alert, Seldevel.Alerts.AlertAction action, Seldevel.Alerts.AlertCondition condition, DatabaseFactory state, bool conditionDidChange, Seldevel.Model.ITraceEventArgs traceEventArgs);

	public delegate void PaneToken(System.TimeSpan interhopDelay, bool isStartTrace, System.DateTime forcePausedTreshold);

	/// <summary>
	/// RemoveAspect returns a ushort, so its result always lies between 0 and 65535.
	/// </summary>
	public interface PaneTree
	{
		System.Net.IPAddress JoinDisk();

		ushort RemoveAspect();
	}

	internal sealed class PartitionAttribute
	{
		internal static DriveEventArgs _storage;
	}

	/// <summary>
	/// By signature the two lookups run in opposite directions: JoinDisk goes from an IPAddress to
	/// strings, and RemoveAspect goes from a host name and an AddressFamily to IPAddress values.
	/// </summary>
	public interface PartitionConverter
	{
		string[] JoinDisk
		(
			System.Net.IPAddress ip,
			bool enabled
		);

		System.Net.IPAddress[] RemoveAspect
		(
			string hostName,
			System.Net.Sockets.AddressFamily addressFamily
		);
	}

	internal sealed class PartitionSerializer
	{
		internal static ActionEventArgs _actionEventArgs;
	}

	internal sealed class PartitionService
	{
		internal static System.Collections.Generic.List<System.Threading.Tasks.Task<StubOptions>> _tasks;
	}

	internal sealed class PathConverter
	{
		internal static Seldevel.Model.RouteHosts _routeHosts;
	}

	internal sealed class PathFactory
	{
		internal static Seldevel.Alerts.Actions.SendEmail _sendEmail;
	}

	/// <summary>
	/// Four doubles and no constructor, so both default(PathSerializer) and new PathSerializer()
	/// set all four fields to 0.0.
	/// </summary>
	public struct PathSerializer
	{
		public double propStoreLength;
		public double activeData;
		public double firstContainer;
		public double sessionCache;
	}

	internal sealed class PathSet
	{
		internal static System.Net.Http.HttpContent _content;
	}

	internal sealed class PathSettings
	{
		internal static MagHubClient.SentinelClient _sentinel;
	}

	public delegate void PcitureDesigner(GroupConverter args);

	/// <summary>
	/// OrderStub takes an id, a DateTime, a TimeSpan and two sequences, one of VectorType items and
	/// one of int orders; the other three members take only an id.
	/// </summary>
	public interface PcitureFactory
	{
		ServerStream SelectDockingPane(int id);

		void OrderStub(int id, System.DateTime dateTime, System.TimeSpan timeSpan, System.Collections.Generic.IEnumerable<VectorType> vectors, System.Collections.Generic.IEnumerable<int> orders);

		QueueDictionary Allocate(int id);
		void JoinDisk(int id);
	}

	public delegate void PcitureInfo(Seldevel.Model.ISummaryChangedEventArgs args);

	public delegate void PcitureStack(string sessionID);

	internal sealed class PcitureTable
	{
		internal static NodeStack _route;
	}

	internal sealed class PcitureTree
	{
		internal static MailKit.Net.Smtp.SmtpClient _smtp;
	}

	public delegate void PcitureType(Seldevel.Controller.ISessionDynamicDnsModeChangedEventArgs args);

	/// <summary>
	/// Carries a total row count, rows keyed by int, a float maximum latency and a zeroSamples
	/// flag.
	/// </summary>
	public delegate void Plugin(int totalRowCount, System.Collections.Generic.Dictionary<int, TextFileEditor> updatedRows, float maxRouteLatency, bool zeroSamples);

	public delegate void PluginAttribute(Seldevel.Controller.IMagnetoClientConnectionChangedArgs args);

	internal sealed class PluginSite
	{
		internal static System.Uri _uri;
	}

	/// <summary>
	/// This class takes precedence over System.Diagnostics.Process for unqualified references in
	/// CoreLib, so DeviceAttribute's field has to spell out the full name, and it does.
	/// </summary>
	internal sealed class Process
	{
		internal static System.Net.NetworkInformation.PhysicalAddress _physicalAddress;
	}

	public delegate void ProcessConverter(Seldevel.Controller.ISentinelConnectionChangedArgs args);

	internal sealed class ProcessFactory
	{
		internal static Seldevel.Controller.ICollectorSessionData[] _aggregation;
	}

	internal sealed class ProcessInfo
	{
		internal static object _value;
	}

	public delegate void ProcessOptions(System.Exception exception, string collectorID);

	internal sealed class ProcessResolver
	{
		internal static System.Collections.Generic.Dictionary<int, WindowList> _idleHops;
	}

	internal sealed class ProcessSettings
	{
		/// <summary>
		/// System.Threading.Semaphore is a counting semaphore backed by an operating-system handle,
		/// and it can be named so that it is shared between processes.
		/// </summary>
		internal static System.Threading.Semaphore _semaphore;
	}

	internal sealed class ProcessStream
	{
		internal static Seldevel.Model.IRouteHostStats _stats;
	}

	internal sealed class ProcessTable
	{
		internal static Newtonsoft.Json.Linq.JToken _token;
	}

	/// <summary>
	/// Twelve positional parameters with repeated types: magnetoID and sentinelID are adjacent
	/// strings and both hub IDs are longs, so swapping either pair still compiles, while named
	/// arguments would make such a swap visible. The delegate returns a FunctionFactory, the same
	/// type that SelectionScope holds.
	/// </summary>
	public delegate FunctionFactory ProcessTree
	(
		string targetDescription,
		System.Net.IPAddress targetIP,
		string targetHostname,
		string configID,
		System.TimeSpan traceInterval,
		string newSessionID,
		long hubSessionID,
		Seldevel.Controller.CollectorMode mode,
		string magnetoID,
		string sentinelID,
		long	hubSentinelID,
		bool autoStart
	);

	internal sealed class ProjectList
	{
		internal static System.Collections.Generic.IEnumerator<Seldevel.ExceptionManagement.ExceptionBundle> _enumerator;
	}

	internal sealed class ProjectOptions
	{
		internal static RegistryInfo _registryInfo;
	}

	internal sealed class ProjectSite
	{
		internal static Microsoft.Data.Sqlite.SqliteCommand _command;
	}

	/// <summary>
	/// QueueInfo and PaneStream both begin with an Alert and an AlertAction; PaneStream adds the
	/// condition, a DatabaseFactory state, a changed flag and trace arguments.
	/// </summary>
	public delegate void QueueInfo(Seldevel.Alerts.Alert alert, Seldevel.Alerts.AlertAction action, string message);

	public delegate void QueueService(System.Exception e);

	internal sealed class QueueTable
	{
		internal static System.Reflection.MethodBase _method;
	}

	public delegate void QueueType(string filePath);

	internal sealed class ReferenceList
	{
		internal static AngleSharp.Dom.Events.Event _event;
	}

	internal sealed class ReferenceSettings
	{
		internal static Seldevel.Persistence.ISquad _migratedSquad;
	}

	public enum ReferenceTable
	{
		propStoreLength,
		activeData
	}

	internal sealed class RegistryConverter
	{
		internal static System.Collections.Generic.KeyValuePair<string, object>[] _lexicalDataObjects;
	}

	/// <summary>
	/// JoinDisk takes a string of JavaScript code, and JSEngine and LiteHtmlContainer are
	/// read-only.
	/// </summary>
	public interface RegistryList
	{
		void JoinDisk(string javaScriptCode);

		IconQueue JSEngine
		{
			get;
		}

		LiteHtmlSharp.Container LiteHtmlContainer
		{
			get;
		}

		void RemoveAspect();
	}

	internal sealed class RegistrySet
	{
		internal static Seldevel.Model.IRouteHostStat _stat;
	}

	public delegate void RegistryStack(Seldevel.Persistence.ISquad runningSquad);

	public delegate void ResourceAttribute(string message);

	/// <summary>
	/// Unlike most of the delegates here it returns a value: a string computed from a script source
	/// URL string.
	/// </summary>
	public delegate string ResourceList(string scriptSrcUrl);

	public delegate void SelectionAttribute(Seldevel.Model.IProgressChangedEventArgs args);

	internal sealed class SelectionLayout
	{
		internal static PcitureDesigner _handler;
	}

	public delegate void SelectionLoader(Seldevel.ExceptionManagement.ExceptionBundle exBundle);

	internal sealed class SelectionScope
	{
		internal static FunctionFactory _functionFactory;
	}

	/// <summary>
	/// Like the other holders, its AssistantFactory field keeps its type's default until something
	/// assigns it.
	/// </summary>
	internal sealed class ServerCollection
	{
		internal static AssistantFactory _factory;
	}

	internal sealed class ServerConverter
	{
		internal static WindowTable _windowTable;
	}
}
