/*
 * An exception type whose constructor always passes an empty message to Exception.
 */
using System;
using Newtonsoft.Json;

namespace Seldevel.ExceptionManagement
{
    public class EmptySupportException : Exception
    {
        public EmptySupportException() : base(string.Empty)
        {
        }
    }
}
