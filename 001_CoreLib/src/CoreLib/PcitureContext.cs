namespace CoreLib
{
    internal sealed class PcitureContext
	{
		internal static ComponentHelper JoinDisk(NetworkProvider propStoreLength)
		{
			return (ComponentHelper)propStoreLength;
		}
	}
}
