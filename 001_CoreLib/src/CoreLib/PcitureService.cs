using Seldevel.Persistence;
namespace CoreLib
{
    internal sealed class PcitureService
	{
		internal static void JoinDisk(ref SessionPersistenceMode? propStoreLength)
		{
			propStoreLength = default(SessionPersistenceMode?);
		}
	}
}
