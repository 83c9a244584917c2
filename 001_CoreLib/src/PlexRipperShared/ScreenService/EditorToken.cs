using System;
using System.Text;

namespace CoreLib
{
    /// <summary>
    /// The page a template writes: the text of a template and what its scripts write.
    /// </summary>
    public class EditorToken
    {
        readonly StringBuilder html = new StringBuilder();

        public void Write(object value)
        {
            html.Append(Convert.ToString(value));
        }

        public override string ToString()
        {
            return html.ToString();
        }
    }
}
