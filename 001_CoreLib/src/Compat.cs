/*
 * Collects small cross-platform helpers: extension methods that pick the element with the largest
 * or smallest key, lazily computed platform flags, fixed tables of ActivatorDictionary values and
 * matching name strings, a mapping from socket address family to a PageEventArgs value, one-time
 * registration of custom remoting serializers, and a named-semaphore wrapper. PathLoader reads
 * TemplateQueue's flags in its static constructor, so the platform check happens once per process
 * before any wrapper exists. Where named semaphores are judged unsupported, waits succeed at once
 * instead of blocking. RemoteHelper.Init has to run before remoting relies on the custom
 * MetaSettings or ExceptionBundle serializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Newtonsoft.Json;
using Seldevel.Common;
using System.Runtime.InteropServices;
using System.Threading;

namespace CoreLib
{
    /// <summary>
    /// Extension methods that return one extreme element instead of sorting the whole sequence for
    /// the caller.
    /// </summary>
    public static class LineProvider
    {
        /// <summary>
        /// Sorts by the key in descending order and takes the first element, so the result is the
        /// element with the largest key. For keys 3, 7, 7, the first element with key 7 in source
        /// order wins because LINQ orderby is stable. An empty sequence yields default(TSource).
        /// </summary>
        public static TSource RemoveAspect<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            // A null source is reported as NullReferenceException carrying the text "source", not
            // as ArgumentNullException.
            if (source == null) { throw new NullReferenceException("source"); }
            return (from order in source orderby (selector(order)) descending select order).FirstOrDefault();
        }
        /// <summary>
        /// Mirror of RemoveAspect with ascending order, so it returns the element with the smallest
        /// key, the earliest one on ties, or default when empty.
        /// </summary>
        public static TSource Allocate<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            if (source == null) { throw new NullReferenceException("source"); }

            return (from order in source orderby selector(order) select order).FirstOrDefault();
        }
    }

    /// <summary>
    /// Platform flags, each computed on first read and cached for the rest of the process by
    /// Lazy&lt;bool&gt;.
    /// </summary>
    public static class TemplateQueue
    {
        /// <summary>
        /// Windows and Linux come from RuntimeInformation, so they reflect the operating system the
        /// runtime reports.
        /// </summary>
        private static Lazy<bool> isWindows = new Lazy<bool>(delegate {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        });
        private static Lazy<bool> isLinux = new Lazy<bool>(delegate {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        });
        /// <summary>
        /// Mac, iOS and Android are detected by looking for a loaded assembly with the exact name
        /// Xamarin.Mac, Xamarin.iOS or Xamarin.Android. Only assemblies already loaded at the first
        /// read count, because the answer is then cached.
        /// </summary>
        private static Lazy<bool> isMac = new Lazy<bool>(delegate {
            return AppDomain.CurrentDomain.GetAssemblies().Any(delegate (Assembly assembly) {
                return assembly.GetName().Name.Equals("Xamarin.Mac");
            });
        });
        private static Lazy<bool> isIos = new Lazy<bool>(delegate {
            return AppDomain.CurrentDomain.GetAssemblies().Any(delegate (Assembly assembly) {
                return assembly.GetName().Name.Equals("Xamarin.iOS");
            });
        });
        private static Lazy<bool> isAndroid = new Lazy<bool>(delegate {
            return AppDomain.CurrentDomain.GetAssemblies().Any(delegate (Assembly assembly) {
                return assembly.GetName().Name.Equals("Xamarin.Android");
            });
        });
        /// <summary>
        /// Combines the Mac flag (Allocate) and the Android flag (SelectDockingPane). Reading it
        /// forces both of those lazies as needed.
        /// </summary>
        private static Lazy<bool> isMacOrAndroid = new Lazy<bool>(delegate {
            return Allocate || SelectDockingPane;
        });

        public static bool JoinDisk
        {
            get
            {
                return isWindows.Value;
            }
        }

        public static bool RemoveAspect
        {
            get
            {
                return isLinux.Value;
            }
        }

        public static bool Allocate
        {
            get
            {
                return isMac.Value;
            }
        }

        public static bool OrderStub
        {
            get
            {
                return isIos.Value;
            }
        }

        public static bool SelectDockingPane
        {
            get
            {
                return isAndroid.Value;
            }
        }

        public static bool UpdateFunction
        {
            get
            {
                return isMacOrAndroid.Value;
            }
        }
    }

    /// <summary>
    /// Shared static instances built once when the class is first used. Each field calls its
    /// factory separately, so fields with identical arguments still hold separate results.
    /// </summary>
    public class AddinSerializer
    {
        /// <summary>
        /// JoinToolbox takes a six-digit hex string and a float; most entries here pass 1f.
        /// </summary>
        public static readonly ActivatorDictionary propStoreLength = ActivatorDictionary.JoinToolbox("FF0000", 1f);
        public static readonly ActivatorDictionary activeData = ActivatorDictionary.JoinToolbox("008000", 1f);
        public static readonly ActivatorDictionary firstContainer = ActivatorDictionary.JoinToolbox("0000FF", 1f);
        public static readonly ActivatorDictionary sessionCache = ActivatorDictionary.JoinToolbox("00FFFF", 1f);
        public static readonly ActivatorDictionary childUri = ActivatorDictionary.JoinToolbox("FF00FF", 1f);
        public static readonly ActivatorDictionary activeCancel = ActivatorDictionary.JoinToolbox("FFFF00", 1f);
        public static readonly ActivatorDictionary logMap = ActivatorDictionary.JoinToolbox("FFA500", 1f);
        public static readonly ActivatorDictionary versionAvailable = ActivatorDictionary.JoinToolbox("800080", 1f);
        public static readonly ActivatorDictionary generatorCollection = ActivatorDictionary.JoinToolbox("FFFFFF", 1f);
        public static readonly ActivatorDictionary wrapperInitialized = ActivatorDictionary.JoinToolbox("000000", 1f);
        /// <summary>
        /// DeleteCommand is called with four floats here and with four bytes further down.
        /// </summary>
        public static readonly ActivatorDictionary parentOutput = ActivatorDictionary.DeleteCommand(1f, 0f, 0f, 0.8f);
        public static readonly ActivatorDictionary colorCollection = ActivatorDictionary.DeleteCommand(0f, 0f, 1f, 0.8f);
        public static readonly ActivatorDictionary activeFont = ActivatorDictionary.DeleteCommand(0.2f, 0.2f, 0.2f, 0.8f);
        public static readonly ActivatorDictionary categorySet = ActivatorDictionary.JoinToolbox("FFCCCC", 1f);
        public static readonly ActivatorDictionary outputList = ActivatorDictionary.JoinToolbox("CCFFCC", 1f);
        public static readonly ActivatorDictionary activeContainer = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.96f, 1f);
        public static readonly ActivatorDictionary idAvailable = ActivatorDictionary.DeleteCommand((byte) 28, (byte) 58, (byte) 14, (byte) 180);
        /// <summary>
        /// idToken and cancelLength reuse static members of ActivatorDictionary instead of building
        /// a new value.
        /// </summary>
        public static readonly ActivatorDictionary idToken = ActivatorDictionary.JoinDisk;
        public static readonly ActivatorDictionary query = ActivatorDictionary.DeleteCommand((byte) 112, (byte) 112, (byte) 117, (byte) 255);
        public static readonly ActivatorDictionary queryInstance = ActivatorDictionary.JoinToolbox("FFFFCC", 1f);
        public static readonly ActivatorDictionary variableHeader = ActivatorDictionary.DeleteCommand((byte) 110, (byte) 0, (byte) 1, (byte) 255);
        public static readonly ActivatorDictionary versionID = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.03f, 0.08f);
        public static readonly ActivatorDictionary idLength = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.03f, 0.21f);
        public static readonly ActivatorDictionary colorEnabled = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.7f, 0.6f);
        public static readonly ActivatorDictionary cancelLength = ActivatorDictionary.OrderStub;
        public static readonly ActivatorDictionary rootVariable = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.1f, 1f);
        public static readonly ActivatorDictionary messageToken = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.25f, 1f);
        public static readonly ActivatorDictionary generatorHandle = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.25f, 1f);
        public static readonly ActivatorDictionary timerCache = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.25f, 1f);
        public static readonly ActivatorDictionary versionSet = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.25f, 1f);
        public static readonly ActivatorDictionary rootGenerator = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.25f, 1f);
        public static readonly ActivatorDictionary fontCollection = ActivatorDictionary.DeleteCommand((byte) 195, (byte) 0, (byte) 0, (byte) 255);
        public static readonly ActivatorDictionary caption = ActivatorDictionary.DeleteCommand((byte) 195, (byte) 0, (byte) 0, (byte) 255);
        public static readonly ActivatorDictionary fontCount = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.35f, 1f);
        public static readonly ActivatorDictionary previousAddress = ActivatorDictionary.CleanXmlFile(0f, 0f, 0.65f, 1f);
        public static readonly ActivatorDictionary valuesToken = ActivatorDictionary.JoinToolbox("006400", 0.3f);
        public static readonly ActivatorDictionary containerHandle = ActivatorDictionary.JoinToolbox("D3D3D3", 1f);
        public static readonly ActivatorDictionary rootCancel = ActivatorDictionary.JoinToolbox("A9A9A9", 1f);
        public static readonly ActivatorDictionary pathToken = ActivatorDictionary.JoinToolbox("F5F5F5", 1f);
        public static readonly ActivatorDictionary sessionList = ActivatorDictionary.DeleteCommand((byte) 254, (byte) 210, (byte) 206, (byte) 255);
        public static readonly ActivatorDictionary windowList = ActivatorDictionary.DeleteCommand((byte) 255, (byte) 236, (byte) 207, (byte) 255);
        public static readonly ActivatorDictionary nextSession = ActivatorDictionary.DeleteCommand((byte) 224, (byte) 240, (byte) 215, (byte) 255);
        public static readonly ActivatorDictionary rootSession = ActivatorDictionary.DeleteCommand((byte) 255, (byte) 185, (byte) 185, (byte) 255);
    }

    /// <summary>
    /// Name strings whose fields match the first twelve AddinSerializer fields by name; for example
    /// propStoreLength is "Red" here and is built from "FF0000" there.
    /// </summary>
    public static class ActivityTable
    {
        public static readonly string propStoreLength = "Red";
        public static readonly string activeData = "Green";
        public static readonly string firstContainer = "Blue";
        public static readonly string sessionCache = "Cyan";
        public static readonly string childUri = "Magenta";
        public static readonly string activeCancel = "Yellow";
        public static readonly string logMap = "Orange";
        public static readonly string versionAvailable = "Purple";
        public static readonly string generatorCollection = "White";
        public static readonly string wrapperInitialized = "Black";
        public static readonly string parentOutput = "Red";
        public static readonly string colorCollection = "Blue";
    }

    public class FunctionInvoker
    {
        /// <summary>
        /// InterNetworkV6 maps to firstContainer, InterNetwork to activeData, and every other
        /// family, such as Unix, falls back to propStoreLength.
        /// </summary>
        public static PageEventArgs JoinDisk(System.Net.Sockets.AddressFamily addressFamily)
        {
            return (addressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ?
                 PageEventArgs.firstContainer :
                 (addressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? PageEventArgs.activeData : PageEventArgs.propStoreLength);
        }
    }
}

namespace Seldevel.Common
{
    public static class RemoteHelper
    {
        /// <summary>
        /// Guards the serializer registration so repeated Init calls register each custom
        /// serializer only once.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// The serializer registration runs only on the first call, but ContractHelper.Init runs on
        /// every call with the given type and the MetaSettings assembly.
        /// </summary>
        public static void Init(Remoting.ConstructType type)
        {
            if (!_initialized)
            {
                var c = new CoreLib.NodeService();

                Remoting.Serializer.RegisterCustomSerializer<MetaUI.MetaSettings>(
                    SerializeMetaSettings,
                    DeserializeMetaSettings
                );

                // ExceptionBundle travels as compact JSON encoded as UTF-8 and is rebuilt with
                // JsonConvert, so only state that survives that JSON round trip reaches the other
                // side.
                Remoting.Serializer.RegisterCustomSerializer<Seldevel.ExceptionManagement.ExceptionBundle>(
                    (object obj) => System.Text.Encoding.UTF8.GetBytes(((Seldevel.ExceptionManagement.ExceptionBundle)obj).ToJson(Formatting.None)),
                    (Type t, byte[] b) => JsonConvert.DeserializeObject<Seldevel.ExceptionManagement.ExceptionBundle>(System.Text.Encoding.UTF8.GetString(b))
                );

                _initialized = true;
            }

            Remoting.ContractHelper.Init(type,
                new[]{ typeof(MetaUI.MetaSettings).Assembly }
            );
        }

        /// <summary>
        /// Casts without checking, so the object must be a MetaSettings; the text from
        /// Serialize(false) is sent as UTF-8 bytes.
        /// </summary>
        public static byte[] SerializeMetaSettings(object obj)
        {
            var str = ((MetaUI.MetaSettings)obj).Serialize(false);
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Ignores the requested type and always rebuilds a MetaSettings from the UTF-8 text.
        /// </summary>
        public static object DeserializeMetaSettings(Type type, byte[] bytes)
        {
            return MetaUI.MetaSettings.Deserialize(Encoding.UTF8.GetString(bytes));
        }
    }
}

namespace CoreLib {
    /// <summary>
    /// Wraps a named Semaphore. When the platform cannot use named semaphores, the public
    /// constructor leaves the field null and the members fall back to no-ops.
    /// </summary>
    public class PathLoader : IDisposable
    {
        private static readonly bool isSupported;
        private readonly System.Threading.Semaphore semaphore;

        /// <summary>
        /// Runs once per process. iOS, and the Mac-or-Android combination, are excluded before any
        /// semaphore API is touched.
        /// </summary>
        static PathLoader()
        {
            if (TemplateQueue.UpdateFunction || TemplateQueue.OrderStub)
            {
                isSupported = false;
                return;
            }

            // Opening a semaphore under a probe name tests whether the named-semaphore API works
            // here. Finding none still counts as supported; only an exception marks the platform
            // as unsupported.
            try
            {
                System.Threading.Semaphore probe;
                if (System.Threading.Semaphore.TryOpenExisting("SemaphoreSupportProbe", out probe))
                {
                    probe.Dispose();
                }
                isSupported = true;
            }
            catch
            {
                isSupported = false;
            }
        }

        /// <summary>
        /// Wraps a semaphore obtained elsewhere; used by RemoveAspect.
        /// </summary>
        private PathLoader(System.Threading.Semaphore semaphore)
        {
            this.semaphore = semaphore;
        }

        /// <summary>
        /// Creates or opens the named semaphore with the given counts only when supported;
        /// otherwise the wrapper holds nothing.
        /// </summary>
        public PathLoader(int initialCount, int maximumCount, string name)
        {
            if (PathLoader.isSupported)
            {
                this.semaphore = new System.Threading.Semaphore(initialCount, maximumCount, name);
            }
        }

        /// <summary>
        /// Waits up to the timeout and returns whether the semaphore was acquired. When unsupported
        /// it returns true at once without waiting, even for a wrapper around
        /// ProcessSettings._semaphore.
        /// </summary>
        public bool JoinDisk(int millisecondsTimeout)
        {
            if (PathLoader.isSupported)
            {
                return this.semaphore.WaitOne(millisecondsTimeout);
            }
            return true;
        }

        /// <summary>
        /// Opens an existing named semaphore. Returns false with a null loader only when supported
        /// and no semaphore with that name exists. When unsupported it always succeeds, ignores the
        /// name and wraps ProcessSettings._semaphore.
        /// </summary>
        public static bool RemoveAspect(string name, out PathLoader loader)
        {
            System.Threading.Semaphore existing;
            if (PathLoader.isSupported)
            {
                if (System.Threading.Semaphore.TryOpenExisting(name, out existing))
                {
                    loader = new PathLoader(existing);
                    return true;
                }
            }
            else
            {
                loader = new PathLoader(ProcessSettings._semaphore);
                return true;
            }
            loader = null;
            return false;
        }

        /// <summary>
        /// Disposes the held semaphore whichever way it was obtained; a wrapper holding nothing
        /// returns at once.
        /// </summary>
        public void Dispose()
        {
            var semaphore = this.semaphore;
            if (semaphore == null) { return; }

            semaphore.Dispose();
        }

        /// <summary>
        /// Releases one count on the held semaphore. Release throws SemaphoreFullException if that
        /// would exceed the maximum count.
        /// </summary>
        public void Allocate()
        {
            var semaphore = this.semaphore;
            if (semaphore == null) { return; }

            // Release returns the count before the call; the value is not used.
            int index = semaphore.Release();
        }
    }

    /// <summary>
    /// Exception for a timed-out context switch; the details travel in Data rather than in the
    /// fixed message.
    /// </summary>
    public class TemplateStream : System.Exception
    {
        public TemplateStream(Exception innerException, string context, string semaphore, string wait)
            : base("Context switch timeout.", innerException)
        {
            // Stored under the keys Context, Semaphore and Wait so handlers can read them without
            // parsing the message.
            this.Data["Context"] = context;
            this.Data["Semaphore"] = semaphore;
            this.Data["Wait"] = wait;
        }
    }
}

namespace Seldevel.Common {
    /// <summary>
    /// Marks a setting for serialization, with an optional default value kept as a string.
    /// </summary>
    public class SerializableSetting : Attribute
    {
        public string DefaultValue;

        public SerializableSetting(string defaultValue)
        {
            this.DefaultValue = defaultValue;
        }

        /// <summary>
        /// Leaves DefaultValue null, so no default is recorded.
        /// </summary>
        public SerializableSetting()
        {
        }
    }
}
