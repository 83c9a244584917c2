using System;

namespace MetaUI
{
    /// <summary>
    /// Says which properties of a class the MetaUI description takes: only the [Setting] ones (OptIn, the default),
    /// or all public ones but the [MetaSettingIgnore] ones (OptOut).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class MetaSettingOptionAttribute : Attribute
    {
        public MetaSettingOptionAttribute(MemberInclusion inclusion)
        {
            Inclusion = inclusion;
        }

        public MemberInclusion Inclusion { get; private set; }
    }
}
