using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Girl
{
    /// <summary>
    /// Reading an exception chain for exception reports.
    /// </summary>
    public static class ExceptionExtensions
    {
        static readonly HashSet<string> baseProperties = new HashSet<string>(typeof(AggregateException).GetProperties().Select(p => p.Name));

        /// <summary>The exception and its inner exceptions, outermost first, aggregate exceptions replaced by theirs.</summary>
        public static IEnumerable<Exception> RemoveAggregation(this Exception exception)
        {
            var chain = new List<Exception>();
            Collect(exception, chain);
            return chain;
        }

        static void Collect(Exception exception, List<Exception> chain)
        {
            if (exception == null)
                return;

            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    Collect(inner, chain);
                return;
            }

            chain.Add(exception);
            Collect(exception.InnerException, chain);
        }

        /// <summary>The exception, or for an aggregate exception the first one it holds.</summary>
        public static Exception RemoveAggregatedException(this Exception exception)
        {
            while (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
                exception = aggregate.InnerExceptions[0];

            return exception;
        }

        /// <summary>The lines of the exception's stack trace.</summary>
        public static IEnumerable<string> StackTraceList(this Exception exception)
        {
            return (exception.StackTrace ?? string.Empty)
                .Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim());
        }

        /// <summary>For each exception of the chain, its own public properties and their values.</summary>
        public static List<Dictionary<string, string>> DiscoverProperties(this Exception exception)
        {
            return exception.RemoveAggregation()
                .Select(ex => ex.GetType().GetProperties()
                    .Where(p => !baseProperties.Contains(p.Name) && p.GetIndexParameters().Length == 0)
                    .ToDictionary(p => p.Name, p => Read(() => p.GetValue(ex))))
                .ToList();
        }

        /// <summary>For each exception of the chain, its Data entries.</summary>
        public static List<Dictionary<string, string>> DiscoverDataProperties(this Exception exception)
        {
            return exception.RemoveAggregation()
                .Select(ex => ex.Data.Cast<DictionaryEntry>()
                    .GroupBy(e => Convert.ToString(e.Key))
                    .ToDictionary(g => g.Key, g => Convert.ToString(g.First().Value)))
                .ToList();
        }

        static string Read(Func<object> value)
        {
            try
            {
                return Convert.ToString(value());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
