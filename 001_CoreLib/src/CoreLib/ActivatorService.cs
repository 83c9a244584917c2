namespace CoreLib
{
	internal sealed class ActivatorService
	{
		internal static ActionResolver propStoreLength;
	}
}
