namespace CoreLib
{
    internal sealed class EmulatorCollection
	{
		internal static nuint JoinDisk(bool[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
