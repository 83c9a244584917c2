namespace CoreLib
{
    internal sealed class PluginConverter
	{
		internal static nuint JoinDisk(WindowList[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
