using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Remoting
{
    public static class TaskExtensions
    {
        delegate object GetResultFromTaskDelegate(Task task);
        static Dictionary<Type, GetResultFromTaskDelegate> GetTaskDelegates = new Dictionary<Type, GetResultFromTaskDelegate>();

        public static object GetResult(this Task task)
        {
            GetResultFromTaskDelegate getResult;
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
}
