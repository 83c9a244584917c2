using System;
using MagHubShared;
namespace CoreLib
{
    internal sealed class FormManager
	{
		internal static Action<StreamConnectionResult> JoinDisk(object propStoreLength)
		{
			return (Action<StreamConnectionResult>)propStoreLength;
		}
	}
}
