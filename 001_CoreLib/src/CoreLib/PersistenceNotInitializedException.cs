using System;

namespace CoreLib
{
    /// <summary> Thrown where an operation needs the session storage and the session has none. </summary>
    public class PersistenceNotInitializedException : Exception
    {
        public PersistenceNotInitializedException(string message) : base(message)
        {
        }
    }
}
