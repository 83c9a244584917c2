using CoreLib;
using Jint;
using Jint.Native;
using Jint.Parser;
using Jint.Parser.Ast;
using Jint.Runtime.Debugger;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace CoreLib
{
    public partial class IconQueue
    {
        /// <summary>
        /// The TimeSpan separator made available to scripts. It must be set before an engine is created.
        /// </summary>
        public static String TimeSpanSeparator;
        /// <summary>
        /// Create a new ScriptEngine.
        /// </summary>
        /// <param name="config">OnConfigure item.</param>
        /// <param name="assemblies">Assemblies item.</param>
        /// <param name="debug">DebugEnabled item.</param>
        public IconQueue(Action<Options> config = null, IEnumerable<Type> assemblies = null, bool debug = false)
        {
            // Every engine built by RemoveAspect receives this value, so it must be assigned
            // before any instance exists.
            if (IconQueue.TimeSpanSeparator == null)
                throw new Exception(MenuItemInfo.JoinDisk(394));

            DebugEnabled = debug;
            AllowedAssemblies = assemblies;
            OnConfigure = config;
            // MarshalException calls GetLine for the text of the failing line. Callers may replace
            // it.
            GetLine = new Func<int, string>(UpdateFunction);
            // The engine is built last so that ConfigureOptions sees the OnConfigure and
            // AllowedAssemblies values just assigned.
            RemoveAspect();
        }

        public Jint.Parser.ParserOptions Parser = new Jint.Parser.ParserOptions();

        private bool _debugEnabled;
        /// <summary>
        /// Gets or sets whether or not to enable debugging support.
        /// </summary>
        public bool DebugEnabled
        {
            get
            {
                return _debugEnabled;
            }
            set
            {
                _debugEnabled = value;
            }
        }


        private IEnumerable<Type> _allowedAssemblies;
        /// <summary>
        /// Gets or sets the types for the assemblies that should be accessible from .NET to use when running scripts.
        /// </summary>
        public IEnumerable<Type> AllowedAssemblies
        {
            get
            {
                return _allowedAssemblies;
            }
            set
            {
                _allowedAssemblies = value;
            }
        }

        private Action<Options> _onConfigure;
        /// <summary>
        /// Gets or sets an action that configures the engine options before this instance's own configuration is applied.
        /// </summary>
        public Action<Options> OnConfigure
        {
            get
            {
                return _onConfigure;
            }
            set
            {
                _onConfigure = value;
            }
        }

        private string _engineName = "";
        /// <summary>
        /// The Name of the engine.
        /// </summary>
        public string EngineName
        {
            get
            {
                return _engineName;
            }
            set
            {
                _engineName = value;
            }
        }

        /// <summary>
        /// Kept here so that RemoveAspect can put every variable back on a rebuilt engine.
        /// </summary>
        public Dictionary<string, object> Variables = new Dictionary<string, object>();

        public Func<int, string> GetLine;

        /// <summary>
        /// Set a variable that will be available from script.
        /// </summary>
        /// <param name="name">Variable Name.</param>
        /// <param name="value">Variable Value.</param>
        public IconQueue SetValue(string name, object value)
        {
            // The value is recorded before it is set on the engine, so it survives the engine
            // rebuild in GenerateAction.
            if (Variables.ContainsKey(name))
            {
                Variables[name] = value;
            }
            else
            {
                Variables.Add(name, value);
            }
            // don't see why you'd ever want to chain this, but consistency
            var retVal = JintEngine.SetValue(name, value);
            return this;
        }

        /// <summary>
        /// Create a new JintEngine and register the helpers and variables on it.
        /// </summary>
        public void RemoveAspect()
        {
            // Replaces the engine outright, and anything defined by earlier script runs is lost.
            // Helpers are set before Variables, so a variable with the same name overrides a
            // helper.
            JintEngine = new Engine(ConfigureOptions);

            JintEngine.Step += Jint_Step;

            JintEngine
                .SetValue(MenuItemInfo.JoinDisk(8), new Action<object>(BreakIntoDebugger))
                .SetValue(MenuItemInfo.JoinDisk(23), new Action<string>(Console.WriteLine))
                .SetValue(MenuItemInfo.JoinDisk(30), new ScriptEngine.JavascriptHelper())
                .SetValue(MenuItemInfo.JoinDisk(43), TimeSpanSeparator)
                .SetValue(MenuItemInfo.JoinDisk(60), new Func<double, string>(Seldevel.Utils.TimeSpanParser.SecondsToDisplay))
                .SetValue(MenuItemInfo.JoinDisk(93), new Func<string, TimeSpan>(Seldevel.Utils.TimeSpanParser.TimeSpanFromString));

            foreach (var item in Variables)
            {
                JintEngine.SetValue(item.Key, item.Value);
            }
        }

        private Location CurrentLocation;

        /// <summary>
        /// Records each statement's location so errors can report where execution was. Returning
        /// Into keeps the handler firing on every statement.
        /// </summary>
        private StepMode Jint_Step(object sender, DebugInformation e)
        {
            CurrentLocation = e.CurrentStatement.Location;
            return Jint.Runtime.Debugger.StepMode.Into;
        }

        public int CurrentLine
        {
            get
            {
                var loc = CurrentLocation;
                // The value is -1 until a statement has stepped.
                return loc != null ? loc.Start.Line : -1;
            }
        }

        public Engine JintEngine { get; private set; }

        /* Supporting Methods */

        /// <summary>
        /// A helper method to check for debugging, throw a breakpoint for Visual Studio.
        /// </summary>
        private void BreakIntoDebugger(object victim)
        {
            if (Debugger.IsAttached) Debugger.Break();
        }

        /// <summary>
        /// Takes a 1-based line number. Zero or a negative value gives an empty string.
        /// </summary>
        public string UpdateFunction(int line)
        {
            var tmp = this._source.ToString().Replace(MenuItemInfo.JoinDisk(130), MenuItemInfo.JoinDisk(135)).Split(Environment.NewLine.ToCharArray());
            if (line < tmp.Length)
            {
                return line > 0 ? tmp[line - 1] : "";
            }
            return "";
        }

        /// <summary>
        /// A helper method to marshall an exception thrown by Jint for presenting to users.
        /// </summary>
        /// <param name="ex">Exception that requires marshalling.</param>
        /// <returns>Always true; the message is appended to the exception's data.</returns>
        private bool MarshalException(Exception ex, string source)
        {
            var msg = ex.Message;

            // For a JavaScriptException, the inner exception's message is preferred when one
            // exists.
            if (ex as Jint.Runtime.JavaScriptException != null)
                if (ex.InnerException != null)
                    msg = ex.InnerException.Message;

            msg = String.Concat(MenuItemInfo.JoinDisk(138), msg, MenuItemInfo.JoinDisk(153), source);

            // Prefers the last syntax node the engine reached, falling back to the last stepped
            // statement.
            var location = this.JintEngine?.GetLastSyntaxNode()?.Location ?? CurrentLocation;
            if (location != null)
            {
                msg = String.Concat(msg, MenuItemInfo.JoinDisk(172), location.Start.Line, MenuItemInfo.JoinDisk(179), location.Start.Column, MenuItemInfo.JoinDisk(182), GetLine(location.Start.Line));
            }

            // Text is appended to any earlier message under the same key, so repeated marshalling
            // accumulates instead of overwriting.
            ex.Data[MenuItemInfo.JoinDisk(187)] = String.Concat(ex.Data[MenuItemInfo.JoinDisk(187)]?.ToString(), msg, Environment.NewLine);
            
            // Because this is always true, the filter accepts every exception. It runs before the
            // stack unwinds, and the catch rethrows unchanged.
            return true;
        }

        public List<string> FileNames = new List<string>();

        private string _source = "";

        /// <summary>
        /// Loads an entire file as source to the engine and prepares it for evaluation.
        /// </summary>
        /// <param name="specifics">The JavaScript code to add to the engine.</param>
        public IconQueue LoadSolution(string specifics)
        {
            // Only the first loaded source becomes _source. Later calls run on the current engine
            // without being recorded.
            if (FileNames.Count == 0)
            {
                FileNames.Add(specifics);
                this._source = specifics;
            }

            return this.ReplaceControl(specifics);
        }

        /// <summary>
        /// Plugin an entire file as script to the engine.
        /// </summary>
        /// <param name="specifics">The javascript file contents to plug into the engine.</param>
        public IconQueue GenerateAction(string specifics)
        {
            // Sources are tracked by their content. A known source simply runs again. A new one is
            // appended to _source, the engine is rebuilt, and the whole combined source runs from
            // the start, so earlier scripts execute again.
            if (FileNames.Count > 0)
            {
                if (FileNames.IndexOf(specifics) >= 0)
                {
                    return this.ReplaceControl(specifics);
                }

                FileNames.Add(specifics);
                this._source = String.Concat(_source, MenuItemInfo.JoinDisk(311), specifics);
                RemoveAspect();
                return ReplaceControl(_source);
            }

            this._source = specifics;
            FileNames.Add(specifics);

            return this.ReplaceControl(specifics);
        }

        /// <summary>
        /// Runs script source on the engine; a script error is marshalled into the exception's data and rethrown.
        /// </summary>
        private IconQueue ReplaceControl(string source)
        {
            try
            {
                JintEngine.Execute(source, Parser);
            }
            catch (Exception ex) when (MarshalException(ex, source))
            {
                throw;
            }

            return this;
        }

        /// <summary>
        /// Get the completion from the script if one exists.
        /// </summary>
        public JsValue OpenStore()
        {
            // This is the value of the last statement the engine executed.
            return this.JintEngine.GetCompletionValue();
        }

        /// <summary>
        /// A helper function to call when instantiating or refreshing the Jint.Engine
        /// to ensure the same actions are taken at the creation of the engine.
        /// </summary>
        private void ConfigureOptions(Options pokemon)
        {
            // OnConfigure runs first, and the CLR and debug settings below are applied to the same
            // Options object afterwards. DebugMode stays on because the Step handler relies on it.
            if (OnConfigure != null)
                OnConfigure(pokemon);

            Options options = pokemon.AllowClr(BitmapConverter.JoinDisk(0));

            if (AllowedAssemblies != null)
            {
                options =
                    pokemon.AllowClr(Enumerable.Select(AllowedAssemblies, t => t.GetTypeInfo().Assembly).ToArray());
            }

            options = pokemon.DebugMode(true);
        }
    }
}
