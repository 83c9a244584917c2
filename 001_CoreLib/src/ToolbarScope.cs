/*
 * Holds one internal static sequence of SmtpAttachment items, null until it is assigned.
 */
using System.Collections.Generic; 
using Seldevel.Alerts;

namespace CoreLib
{
    internal sealed class ToolbarScope {
        internal static IEnumerable<SmtpAttachment> propStoreLength;
    }
}
