/*
 * Signature for reading a resource at a path into a string; throwIfNotFound defaults to true.
 */
using CoreLib;

namespace Seldevel.Settings
{
    public delegate string ReadResourceFileDelegate(string path, bool throwIfNotFound = true);
}
