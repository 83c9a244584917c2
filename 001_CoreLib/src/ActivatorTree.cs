/*
 * Holds a file name and a file path as a plain mutable pair.
 */
namespace CoreLib
{
    public class ActivatorTree
    {
        private string fileName;

        private string filePath;

        public ActivatorTree(string fileName, string filePath)
        {
            // The constructor sets both values through the public setters, which store and return
            // them unchanged with no checks, so null or empty strings are kept as given.
            this.FileName = fileName;
            this.FilePath = filePath;
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }

            set
            {
                this.fileName = value;
            }
        }

        public string FilePath
        {
            get
            {
                return this.filePath;
            }

            set
            {
                this.filePath = value;
            }
        }
    }
}
