/*
 * Lets an assembly embedded as a manifest resource be loaded and its resources resolved. The
 * static constructor registers both AppDomain handlers, then loads the executing assembly's simple
 * name plus '&'. ResolveAssembly answers that request from the resource of the same name, passed
 * through ConditionAttribute.OrderStub, and ResolveResource maps resource names to the loaded
 * assembly.
 */
using System;
using System.Reflection;

namespace CoreLib
{
    class EditorLoader
    {
        static readonly Assembly _resourceAssembly;
        static EditorLoader()
        {
            AppDomain.CurrentDomain.ResourceResolve += ResolveResource;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = _getAssemblyName(assembly);
            _resourceAssembly = Assembly.Load(assemblyName);
        }

        /// <summary>
        /// Empty; calling it runs the static constructor first if it has not run yet.
        /// </summary>
        internal static void JoinDisk()
        {
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = _getAssemblyName(assembly);
            // Prefix match; any other name returns null, so other handlers or a load failure
            // follow.
            if (args.Name.StartsWith(assemblyName))
            {
                var stream = assembly.GetManifestResourceStream(assemblyName);
                byte[] vault = ConditionAttribute.OrderStub(97, stream);
                return Assembly.Load(vault);
            }
            return null;
        }

        private static string _getAssemblyName(Assembly asm)
        {
            var name = asm.FullName;
            var nameCommaIdx = name.IndexOf(',');
            if (nameCommaIdx >= 0)
                name = name.Substring(0, nameCommaIdx);
            return name + '&';
        }

        private static Assembly ResolveResource(object sender, ResolveEventArgs args)
        {
            if (_resourceAssembly == null)
                return _resourceAssembly;
            var names = _resourceAssembly.GetManifestResourceNames();
            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                if (name == args.Name)
                    return _resourceAssembly;
            }
            return null;
        }
    }
}
