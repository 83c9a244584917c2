namespace CoreLib
{
    internal sealed class EditorList
	{
		internal static nuint JoinDisk(string[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
