// Stand-in for Mustache# (the Mustache.FormatCompiler template library), which no registry serves. It hands
// the work on to Handlebars.Net, which reads the same {{key}}, {{#if}} and {{#each}} syntax.
using System;
using System.IO;
using HandlebarsDotNet;

namespace Mustache
{
    /// <summary>Compiles a template into a <see cref="Generator"/>.</summary>
    public class FormatCompiler
    {
        /// <summary>Drop the line breaks of the template text, so that the output is one line.</summary>
        public bool RemoveNewLines { get; set; }

        public Generator Compile(string format)
        {
            if (RemoveNewLines)
                format = format.Replace("\r", string.Empty).Replace("\n", string.Empty);
            return new Generator(format);
        }
    }

    /// <summary>A compiled template.</summary>
    public class Generator
    {
        private readonly string _format;

        /// <summary>Raised for each value put into the text; a handler may change <see cref="KeyFoundEventArgs.Substitute"/>.</summary>
        public event EventHandler<KeyFoundEventArgs> KeyFound;

        internal Generator(string format)
        {
            _format = format;
        }

        public string Render(object source)
        {
            var handlebars = Handlebars.Create(new HandlebarsConfiguration { TextEncoder = new ValueEncoder(this) });
            return handlebars.Compile(_format)(source);
        }

        private string OnKeyFound(string value)
        {
            if (KeyFound == null)
                return value;
            var args = new KeyFoundEventArgs(value);
            KeyFound(this, args);
            return args.Substitute?.ToString() ?? string.Empty;
        }

        // Every value written into the text passes here: as is (the templates are plain text), or through KeyFound.
        private sealed class ValueEncoder : ITextEncoder
        {
            private readonly Generator _generator;

            public ValueEncoder(Generator generator)
            {
                _generator = generator;
            }

            public void Encode(System.Text.StringBuilder text, TextWriter target) => target.Write(_generator.OnKeyFound(text.ToString()));

            public void Encode(string text, TextWriter target) => target.Write(_generator.OnKeyFound(text));

            public void Encode<T>(T text, TextWriter target) where T : System.Collections.Generic.IEnumerator<char>
            {
                var builder = new System.Text.StringBuilder();
                while (text.MoveNext())
                    builder.Append(text.Current);
                target.Write(_generator.OnKeyFound(builder.ToString()));
            }
        }
    }

    public class KeyFoundEventArgs : EventArgs
    {
        public KeyFoundEventArgs(object substitute)
        {
            Substitute = substitute;
        }

        /// <summary>The value that goes into the text.</summary>
        public object Substitute { get; set; }
    }
}
