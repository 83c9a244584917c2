using System;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using Seldevel;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    public class BookmarkProvider
    {
        public TextFileEditor FileEditor;
        public IHost Host;
        public object State;
        public bool IsEditingScenario;

        public BookmarkProvider(IHost _Host, ICollector _Collector, bool isEditingScenario, String _ConfigName, CollectorStatus _CollectorStatus,
            String _SentinelName)
        {
            Collector = _Collector;
            FileEditor = new TextFileEditor(0);
            FileEditor.Host = _Host;
            var processResult = FileEditor.JoinDisk(0, isEditingScenario, _Host);
            FileEditor.Collector = _Collector;
            FileEditor.ConfigName = _ConfigName;
            FileEditor.CollectorStatus = _CollectorStatus;
            FileEditor.SentinelName = _SentinelName;
            Host = _Host;
            IsEditingScenario = isEditingScenario;
        }

        public ICollector Collector { get; set; }

        public string CollectorID { get { return Collector.CollectorID; } }

        public string SessionID { get { return Collector.SessionID; } }

        public string UniqueID { get; private set; } = Guid.NewGuid().ToString();
    }
}
