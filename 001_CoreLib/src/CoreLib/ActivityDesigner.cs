namespace CoreLib
{
    internal sealed class ActivityDesigner
	{
		internal static MetaUI.MetaSettings propStoreLength;
	}
}
