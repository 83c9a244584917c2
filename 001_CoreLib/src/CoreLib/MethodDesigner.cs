namespace CoreLib
{
    internal sealed class MethodDesigner
	{
		internal static PcitureInfo JoinDisk(object propStoreLength)
		{
			return (PcitureInfo)propStoreLength;
		}
	}
}
