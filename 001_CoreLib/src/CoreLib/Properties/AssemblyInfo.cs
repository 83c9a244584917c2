using System.Reflection;
using System.Runtime.InteropServices;
using CoreLib;

[assembly: AssemblyTitleAttribute("CoreLib")]
[assembly: AssemblyDescriptionAttribute("The primary assembly for all QuataVo applications.")]
[assembly: AssemblyInfo("CoreLib")]
[assembly: AssemblyConfigurationAttribute("")]
[assembly: AssemblyCompanyAttribute("QuataVo")]
[assembly: AssemblyProductAttribute("QuataVo")]
[assembly: AssemblyCopyrightAttribute("Copyright ©  2009")]
[assembly: AssemblyCultureAttribute("")]
[assembly: AssemblyVersionAttribute("1.0.0.0")]
[assembly: ComVisibleAttribute(false)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace CoreLib
{
    sealed class PathHelper
    {
        public override int GetHashCode ()
        {
            return 0;
        }

        public override string ToString()
        {
            return MenuItemInfo.JoinDisk(1);
        }
    }

    internal class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
