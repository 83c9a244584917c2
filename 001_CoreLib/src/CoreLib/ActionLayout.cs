namespace CoreLib
{
    internal sealed class ActionLayout
	{
		internal static string JoinDisk(object propStoreLength, object activeData)
		{
			return string.Concat(propStoreLength, activeData);
		}
	}
}
