using System;
using Seldevel.Model;
namespace CoreLib
{
	internal sealed class EmulatorDesigner
	{
		internal static Action<IHost> JoinDisk(object propStoreLength)
		{
			return (Action<IHost>)propStoreLength;
		}
	}
}
