using System.Text;

namespace CoreLib
{
    /// <summary>
    /// Loads the files of the server screens (pages, scripts, style sheets) by their path.
    /// </summary>
    public abstract class ContextEditor
    {
        /// <summary>The bytes of a file, or null when there is none.</summary>
        public abstract byte[] OrderStub(string path);

        /// <summary>The text of a file, or null when there is none.</summary>
        public string UpdateOptions(string path)
        {
            var bytes = OrderStub(path);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }

        /// <summary>The bytes of a file, or null when there is none.</summary>
        public byte[] SelectDockingPane(string path)
        {
            return OrderStub(path);
        }
    }

    /// <summary>
    /// The screen files shipped in CoreLib as embedded resources named "Screens/" + path.
    /// </summary>
    public class ScreenResourceLoader : ContextEditor
    {
        public override byte[] OrderStub(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            var name = "Screens/" + path.Replace('\\', '/').TrimStart('/');

            using (var stream = typeof(ScreenResourceLoader).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return null;

                var bytes = new System.IO.MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
