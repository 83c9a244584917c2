/*
 * Exception raised by Trait's string indexer when neither a setting nor a name in the subtree
 * matches the key.
 */
using System;

namespace MetaUI
{
    public class MissingSettingException : Exception
    {
        public MissingSettingException()
        {

        }

        public MissingSettingException(string message) : base(message)
        {
            
        }

        public MissingSettingException(string message, Exception inner) : base(message, inner)
        {
            
        }
    }
}
