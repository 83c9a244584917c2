/*
 * Holds two helpers. GetResult reads Task<T>.Result from a task whose T is known only at run time
 * and caches the reflected getter for each concrete task type. ToBase62 writes a GUID as a short
 * base-62 string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Remoting
{
    public static class TaskExtensions
    {
        delegate object GetResultFromTaskDelegate(Task task);
        static ConcurrentDictionary<Type, GetResultFromTaskDelegate> GetTaskDelegates = new ConcurrentDictionary<Type, GetResultFromTaskDelegate>();

        public static object GetResult(this Task task)
        {
            GetResultFromTaskDelegate getResult;
            // Concurrent first calls for one type may each build a getter; the indexer keeps the
            // last one, and all of them behave the same.
            if (GetTaskDelegates.TryGetValue(task.GetType(), out getResult))
            {
                return getResult(task);
            }
            //Not in Dictionary
            getResult = new GetResultFromTaskDelegate(task.GetType().GetProperty("Result").GetValue);
            GetTaskDelegates[task.GetType()] = getResult; //add to dictionary
            return getResult(task);
        }
    }

    public static class GuidExtensions
    {
        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>The GUID's 128 bits written in base 62.</summary>
        public static string ToBase62(this Guid guid)
        {
            // The bytes are read as an unsigned little-endian number, so the value is never
            // negative.
            var value = new System.Numerics.BigInteger(guid.ToByteArray(), isUnsigned: true);
            var text = new System.Text.StringBuilder();
            do
            {
                // Each new digit is inserted at the front. For 62, the first pass gives '0' and
                // the second gives '1', producing "10", and the do-while turns 0 into "0".
                text.Insert(0, Digits[(int)(value % 62)]);
                value /= 62;
            } while (value > 0);
            return text.ToString();
        }
    }
}
