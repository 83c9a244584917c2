using System;
namespace CoreLib
{
    internal sealed class ImageType
	{
		internal static Action<TemplateScope> JoinDisk(object propStoreLength)
		{
			return (Action<TemplateScope>)propStoreLength;
		}
	}
}
