namespace CoreLib
{
    internal sealed class NodeToken
	{
		internal static FunctionFactory JoinDisk(object propStoreLength)
		{
			return propStoreLength as FunctionFactory;
		}
	}
}
