using System;

namespace MetaUI
{
    /// <summary>
    /// Leaves a member out of the MetaUI description of its class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field)]
    public class MetaSettingIgnoreAttribute : Attribute
    {
    }
}
