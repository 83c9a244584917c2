/*
 * Tests whether an exception is of a given type; for an Outline it instead checks the exception
 * type name recorded in its deserialized bundle.
 */
using System;

namespace CoreLib
{
    public static class Method
    {
        public static bool JoinDisk<TException>(this Exception exception)
            where TException : Exception
        {
            if (exception is TException)
            {
                return true;
            }
            if (exception is Outline)
            {
                return ((Outline)exception).JoinDisk<TException>();
            }
            return false;
        }
    }
}
