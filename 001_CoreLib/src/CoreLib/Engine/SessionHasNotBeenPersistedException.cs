using System;

namespace CoreLib
{
    /// <summary> Thrown where an operation needs the session in storage and it is not stored. </summary>
    public class SessionHasNotBeenPersistedException : Exception
    {
        public SessionHasNotBeenPersistedException(string message) : base(message)
        {
        }
    }
}
