using System.Runtime.CompilerServices;
namespace CoreLib
{
    internal sealed class IconType
	{
		internal static void JoinDisk(ref ConfiguredTaskAwaitable<ComponentContext>.ConfiguredTaskAwaiter propStoreLength)
		{
			propStoreLength = default(ConfiguredTaskAwaitable<ComponentContext>.ConfiguredTaskAwaiter);
		}
	}
}
