using System;
using MagHubShared.Messaging.Messages.HubMessages;
namespace CoreLib
{
    internal sealed class MenuItemProvider
	{
		internal static Action<AdminSessionAppropriationMessage> JoinDisk(object propStoreLength)
		{
			return (Action<AdminSessionAppropriationMessage>)propStoreLength;
		}
	}
}
