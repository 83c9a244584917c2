using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace CoreLib
{
    /// <summary>
    /// Renders an HTML template through the script engine: text is written as it stands,
    /// &lt;% code %&gt; runs, &lt;%= expression %&gt; writes the expression's value; include(path) renders another
    /// file of the loader in place. The arguments are script variables.
    /// </summary>
    public class DialogLoader
    {
        const string PageVariable = "__page";

        public DialogLoader(bool debug)
        {
            propStoreLength = new IconQueue(null, null, debug);
            JoinDisk = new EditorToken();
        }

        /// <summary>The script engine.</summary>
        public IconQueue propStoreLength { get; }

        /// <summary>The page written.</summary>
        public EditorToken JoinDisk { get; }

        /// <summary>Renders <paramref name="source"/> (named <paramref name="name"/>); the empty string when there is no source.</summary>
        public string GenerateAction(string name, string source, IDictionary<string, object> args, ContextEditor loader)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;

            foreach (var arg in args)
                propStoreLength.SetValue(arg.Key, arg.Value);

            propStoreLength.SetValue(PageVariable, JoinDisk);
            propStoreLength.SetValue("include", new Action<string>(path => propStoreLength.LoadSolution(Compile(path, loader.UpdateOptions(path) ?? string.Empty))));
            propStoreLength.LoadSolution(Compile(name, source));

            return JoinDisk.ToString();
        }

        static string Compile(string name, string template)
        {
            var script = new StringBuilder();
            int position = 0;

            while (position < template.Length)
            {
                int start = template.IndexOf("<%", position, StringComparison.Ordinal);
                if (start < 0)
                    start = template.Length;

                if (start > position)
                    script.Append(PageVariable).Append(".Write(").Append(JsonConvert.ToString(template.Substring(position, start - position))).Append(");\n");

                if (start == template.Length)
                    break;

                int end = template.IndexOf("%>", start, StringComparison.Ordinal);
                if (end < 0)
                    throw new FormatException(name + ": '<%' without '%>'");

                var code = template.Substring(start + 2, end - start - 2);
                if (code.StartsWith("="))
                    script.Append(PageVariable).Append(".Write(").Append(code.Substring(1)).Append(");\n");
                else
                    script.Append(code).Append('\n');

                position = end + 2;
            }

            return script.ToString();
        }
    }
}
