/*
 * Wraps one exception and lazily derives serializable report fields from it: message and
 * stack-trace lists, property dictionaries, type names, display text and a SHA-256 fingerprint.
 * Each derived getter computes its value only when its backing field is null and an exception is
 * held, then caches it. A bundle built with the parameterless constructor holds no exception, so
 * its getters return only what was assigned, such as values read back from JSON. ToJson serializes
 * every public property not marked JsonIgnore, and ToZip packs that JSON plus optional settings
 * text into in-memory zip bytes.
 */
using Girl;
using Girl.ArchiveIO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// Class containing all information an ExceptionReport needs to be generated, and can be paired with other bundles to give more context to an exception.
    /// 
    /// Do not change the property names or data types of this class, otherwise the exception report's deserialization will break and reports will become unreadable for much earlier versions.
    /// </summary>
    public class ExceptionBundle
    {
        /// <summary>
        /// Backing fields for the lazy getters; null means not yet computed or assigned, and a
        /// setter can overwrite a cached value at any time.
        /// </summary>
        private List<string> _exceptionMessages = null;

        private List<string> _exceptionStackTraces = null;

        private List<string> _originalExceptionStackTraces = null;
        
        private List<Dictionary<string, string>> _exceptionProperties = null;

        private List<Dictionary<string, string>> _exceptionData = null;

        /// <summary>
        /// Set only by the Exception constructor; when null, no getter derives anything.
        /// </summary>
        private Exception _exception = null;
        
        private string _exceptionType = null;

        [ThreadStatic] // one per thread: a hash object serves one computation at a time
        private static SHA256 _shaProvider = null;

        private string _stackTraceHash = null;

        private string _fullTypeName = null;
        private string _displayMessage = null;
        private string _shortDisplayMessage = null;

        /// <summary>
        /// Defaults to 2 for new bundles; deserialization replaces it when the stored JSON carries
        /// a value.
        /// </summary>
        public int ReportVersion { get; set; } = 2;

        /// <summary>
        /// Identity, UTC timestamp and version are fixed here, but derived fields are computed on
        /// first read, so they reflect the exception at that moment.
        /// </summary>
        public ExceptionBundle(Exception ex)
        {
            _exception = ex;

            Id = Guid.NewGuid().ToString();
            DateTimeOccured = DateTime.UtcNow;
            FullVersion = Neon.Version.GetFullVersion();
        }
        
        /// <summary>
        /// Leaves the exception null, so every derived getter returns only assigned values, or null
        /// if none was assigned.
        /// </summary>
        public ExceptionBundle() { }

        public List<string> ExceptionMessages
        {
            get
            {
                if (this._exceptionMessages == null && _exception != null)
                {
                    var exceptions = _exception.RemoveAggregation();

                    // Uses the reversed sequence from RemoveAggregation and formats each entry as
                    // "[type] message"; an InvalidOperationException with message "x" gives
                    // "[System.InvalidOperationException] x".
                    this._exceptionMessages = exceptions.Reverse().Select(ex => $"[{ex.GetType()}] {ex.Message}").ToList();
                }

                return this._exceptionMessages;
            }
            set
            {
                this._exceptionMessages = value;
            }
        }

        public List<string> ExceptionStackTraces
        {
            get
            {
                if (this._exceptionStackTraces == null && _exception != null)
                {
                    var exceptions = _exception.RemoveAggregation();

                    // SelectMany flattens every exception's StackTraceList lines into one list, so
                    // nothing marks where one exception's trace ends.
                    this._exceptionStackTraces = exceptions.Reverse().SelectMany(ex => ex.StackTraceList()).ToList();
                }

                return this._exceptionStackTraces;
            }
            set
            {
                this._exceptionStackTraces = value;
            }
        }

        public List<string> OriginalExceptionStackTraces
        {
            get
            {
                if (this._originalExceptionStackTraces == null && _exception != null)
                {
                    var exceptions = _exception.RemoveAggregation();

                    // Splits the raw StackTrace on the platform newline and on "\n", dropping
                    // blank entries; an exception with a null StackTrace adds no lines.
                    this._originalExceptionStackTraces = exceptions.Reverse().SelectMany(ex => ex.StackTrace?.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0]).ToList();
                }

                return this._originalExceptionStackTraces;
            }
            set
            {
                this._originalExceptionStackTraces = value;
            }
        }

        public List<Dictionary<string, string>> ExceptionProperties
        {
            get
            {
                if (this._exceptionProperties == null && _exception != null)
                {
                    // Computed from the wrapped exception as a whole, not from the reversed
                    // sequence the other getters use.
                    this._exceptionProperties = this._exception.DiscoverProperties();
                }

                return this._exceptionProperties;
            }
            set
            {
                this._exceptionProperties = value;
            }
        }

        public string FullVersion { get; set; }

        public List<Dictionary<string, string>> ExceptionData
        {
            get
            {
                if (this._exceptionData == null && _exception != null)
                {
                    this._exceptionData = this._exception.DiscoverDataProperties();
                }

                return this._exceptionData;
            }
            set
            {
                this._exceptionData = value;
            }
        }

        /// <summary>
        /// Excluded from JSON, so after a round trip this is null.
        /// </summary>
        [JsonIgnore]
        public Exception OriginalException { get { return this._exception; } }

        public string Id { get; set; }

        public long CloudID { get; set; }

        /// <summary>
        /// Excluded from JSON, so ToZip does not include it either.
        /// </summary>
        [JsonIgnore]
        public byte[] Screenshot { get; set; }

        public string[] LicenseInfo { get; set; }

        public List<string> SystemState { get; set; }

        public List<string> SystemRunnningProcesses { get; set; }

        public DateTime DateTimeOccured { get; set; }

        public string SerializedSettings { get; set; }

        public Dictionary<string, string[]> ThreadStackTraces { get; set; } = null;

        public bool WasServiceBoundaryException { get; set; } = false;

        /// <summary>
        /// Full type name of the exception, including namespace.
        /// </summary>
        public string ExceptionType
        {
            get
            {
                if (this._exceptionType == null && this._exception != null)
                {
                    // ExceptionType and FullTypeName derive the same value but cache it
                    // separately, so assigning one does not change the other.
                    this._exceptionType = this._exception.RemoveAggregatedException().GetType().FullName;
                }

                return this._exceptionType;
            }
            set
            {
                this._exceptionType = value;
            }
        }

        /// <summary>
        /// Compute the SHA for the type names and stack traces of all exceptions in the chain.
        /// 
        /// This value is used to determine whether this exception occurring on one machine is the same exception as 
        /// an exception occurring on another machine.
        /// 
        /// Is not a perfect method of exception identification.
        /// </summary>
        public string StackTraceHash
        {
            get
            {
                if (this._stackTraceHash == null && this._exception != null)
                {
                    // Joins each exception's full type name and stack trace with "\n", using an
                    // empty string for a null trace; messages are left out, so two occurrences
                    // with the same types and traces hash alike.
                    string stackTrace = String.Join("\n", this._exception.RemoveAggregation().Reverse().Select(ex => $"{ex.GetType().FullName}\n{ex.StackTrace ?? string.Empty}"));
                    // Creates the per-thread SHA256 instance on its first use on the current
                    // thread and reuses it after that.
                    var hashBytes = (_shaProvider ?? (_shaProvider = SHA256.Create())).ComputeHash(Encoding.UTF8.GetBytes(stackTrace));
                    // BitConverter gives dash-separated byte pairs such as "AB-CD"; removing the
                    // dashes leaves 64 uppercase hex characters for the 32-byte digest.
                    this._stackTraceHash = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
                }

                return this._stackTraceHash;
            }
            set
            {
                this._stackTraceHash = value;
            }
        }

        public string FullTypeName
        {
            get
            {
                if (this._fullTypeName == null && this._exception != null)
                {
                    this._fullTypeName = this._exception.RemoveAggregatedException().GetType().FullName;
                }

                return this._fullTypeName;
            }
            set
            {
                this._fullTypeName = value;
            }
        }

        public bool IsExceptionType<T>()
            where T : Exception
        {
            // Matches only the exact full name, so a subclass of T returns false, and it returns
            // false when FullTypeName is null.
            return typeof(T).FullName == FullTypeName;
        }

        public string DisplayMessage
        {
            get
            {
                if (this._displayMessage == null && this._exception != null)
                {
                    // Each exception yields "FullName", StreamIO.COLON, StreamIO.WHITESPACE and
                    // the message, then its StackTraceList lines joined by "\n"; these blocks are
                    // joined with StreamIO.NewLine and the result is trimmed.
                    this._displayMessage = String.Join(StreamIO.NewLine, _exception.RemoveAggregation().Reverse()
                             .Select(ex => $"{ex.GetType().FullName}{StreamIO.COLON}{StreamIO.WHITESPACE}{ex.Message}\n{String.Join("\n", ex.StackTraceList())}")).Trim();
                }

                return this._displayMessage;
            }
            set
            {
                this._displayMessage = value;
            }
        }
        public string ShortDisplayMessage
        {
            get
            {
                if (this._shortDisplayMessage == null && this._exception != null)
                {
                    // Holds only the message of the exception returned by
                    // RemoveAggregatedException, with no type or trace.
                    this._shortDisplayMessage = _exception.RemoveAggregatedException().Message;
                }

                return this._shortDisplayMessage;
            }
            set
            {
                this._shortDisplayMessage = value;
            }
        }

        public void SetSystemState(SystemStateInfo state)
        {
            // The state argument is dereferenced directly, so it must not be null.
            this.SystemState = state.RemoveAspect();
            this.SystemRunnningProcesses = state.runningProcesses;
        }
        
        /// <summary>
        /// Serialized as a nested object inside this bundle's JSON.
        /// </summary>
        public ExceptionBundle ClientBoundaryExceptionBundle { get; set; }

        public string ToJson(Newtonsoft.Json.Formatting format = Newtonsoft.Json.Formatting.None)
        {
            // Serialization reads every public getter, so on an exception-backed bundle this call
            // computes and caches all derived fields.
            return JsonConvert.SerializeObject(this, format);
        }

        public byte[] ToZip()
        {
            using (var memStream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive, which writes its closing
                // records, does not close memStream; the ToArray call after this block then
                // returns the finished archive.
                using (var zip = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                {
                    using (var file = zip.CreateEntry("exception_report.json", CompressionLevel.Fastest).Open())
                    {
                        // Disposing the writer flushes the JSON text into the entry stream before
                        // that stream is closed.
                        using (var sw = new StreamWriter(file))
                        {
                            sw.Write(this.ToJson(Formatting.Indented));
                        }
                    }

                    // The settings entry is written only when settings text is present, so the
                    // archive holds either one entry or two.
                    if (!String.IsNullOrEmpty(this.SerializedSettings))
                    {
                        using (var file = zip.CreateEntry("settings_file.json", CompressionLevel.Fastest).Open())
                        {
                            using (var sw = new StreamWriter(file))
                            {
                                sw.Write(this.SerializedSettings);
                            }
                        }
                    }
                }

                return memStream.ToArray();
            }
        }
    }
}
