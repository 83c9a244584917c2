using System;
using MagHubShared.Messaging.Messages.MagnetoMessages;
namespace CoreLib
{
    internal sealed class PluginInfo
	{
		internal static Action<LndRequestMessage> JoinDisk(object propStoreLength)
		{
			return (Action<LndRequestMessage>)propStoreLength;
		}
	}
}
