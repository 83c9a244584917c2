namespace CoreLib
{
	/// <summary>
	/// The HTML form a desktop UI hands to <see cref="XmlFileFactory"/> (through its <see cref="XmlFileFactory.BuilderConverter"/>):
	/// it runs the page's script functions on <see cref="JSEngine"/>, shows the HTML and draws it again when asked.
	/// </summary>
	public interface DiskTree
	{
		IconQueue JSEngine { get; set; }

		void OpenStore();

		void JoinDisk(string html);
	}
}
