using System.Reflection;
namespace CoreLib
{
    internal sealed class BitmapConverter
	{
		internal static Assembly[] JoinDisk(int propStoreLength)
		{
			return new Assembly[propStoreLength];
		}
	}
}
