using Seldevel.ScriptedDOMPage;
namespace CoreLib
{
    internal sealed class PackageEditor
	{
		internal static TreeNodeLoader JoinDisk(object propStoreLength)
		{
			return propStoreLength as TreeNodeLoader;
		}
	}
}
