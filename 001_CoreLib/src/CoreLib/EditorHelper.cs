namespace CoreLib
{
    internal sealed class EditorHelper
	{
		internal static bool JoinDisk(string propStoreLength, string activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
