namespace CoreLib
{
    internal sealed class NetworkInvoker
	{
		internal static bool JoinDisk(ActionResolver propStoreLength, ActionResolver activeData)
		{
			return ActionResolver.OrderStub(propStoreLength, activeData);
		}
	}
}
