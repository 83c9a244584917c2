/*
 * Exception whose parameterless form takes its message from Strings.RequiresImportToStart.
 */
using System;
using LocalizationResources;

namespace Seldevel.Controller
{
    public class RequiresImportToStartException : Exception
    {
        public RequiresImportToStartException() : base(Strings.RequiresImportToStart) { }
        public RequiresImportToStartException(string msg, Exception inner) : base(msg, inner) { }

    }
}
