namespace CoreLib
{
    internal sealed class TemplateContext
	{
		internal static void JoinDisk(ref PathTable propStoreLength)
		{
			propStoreLength = default(PathTable);
		}
	}
}
