namespace CoreLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Provides convenient utilities related to the <see cref="Exception"/> type, such as getting a
    /// list of the Exception type properties, turning the Exception stack trace into an array or
    /// sequence of strings, etc.
    /// </summary>
    public static class StreamAttribute
    {
        private const string STACK_WITH_FRAME_INFO = "STACK_WITH_FRAME_INFO";

        // Exception types that are skipped when looking for the underlying exception
        private static readonly Type[] skippedExceptionTypes = new[] {
                                                                   Type.GetTypeFromHandle(ResourceSite.JoinDisk())
                                                                   , Type.GetTypeFromHandle(ControlService.JoinDisk())
                                                               };

        // Valid Exception property types
        private static Type[] valuePropertyTypes = new[]
        {
                                                      Type.GetTypeFromHandle(DomainConverter.JoinDisk())
                                                      , Type.GetTypeFromHandle(TextFileStack.JoinDisk())
                                                      , Type.GetTypeFromHandle(AspectManager.JoinDisk())
                                                      , Type.GetTypeFromHandle(DatabaseLoader.JoinDisk())
                                                      , Type.GetTypeFromHandle(MemoryCollection.JoinDisk())
                                                      , Type.GetTypeFromHandle(SelectionConverter.JoinDisk())
                                                      , Type.GetTypeFromHandle(MenuItemCollection.JoinDisk())
                                                  };

        /// <summary>
        /// Returns whether the specified exception is fatal or not.
        /// </summary>
        /// <param name="exception">The exception to be examined</param>
        /// <returns>True if the specified Exception is considered fatal to the application</returns>
        public static bool JoinDisk(Exception exception)
        {
            // Fatal means one of the two Remoting exception types, or a positive StubScope check
            // on the exception. A null StubScope result counts as not fatal.
            return exception is Remoting.ServiceNotFoundException ||
                   exception is Remoting.RemotingAccessException ||
                   (StubScope.JoinDisk(exception)?.JoinDisk<Remoting.ServiceNotFoundException>() ?? false);
        }

        /// <summary>
        /// Retrieve all exceptions contained in the aggregate exception tree
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static IEnumerable<Exception> RemoveAspect(this Exception exception)
        {
            // Yields the exception itself first and then follows the InnerException chain. A null
            // exception yields nothing.
            Exception currentException = exception;
            while (currentException != null)
            {
                yield return currentException;
                // An AggregateException with more than one inner exception is expanded
                // depth-first. For example, Aggregate(A, B), where A wraps C, yields Aggregate, A,
                // C, B. With exactly one inner exception, the plain chain walk reaches it anyway.
                if (currentException is AggregateException aggregateException && aggregateException.InnerExceptions.Count > 1)
                {
                    foreach (var innerException in aggregateException.InnerExceptions)
                    {
                        foreach (var ex in innerException.RemoveAspect())
                        {
                            yield return ex;
                        }
                    }

                    // InnerException of an AggregateException is its first inner exception.
                    // Continuing the walk would yield that branch a second time.
                    yield break;
                }

                currentException = currentException.InnerException;
            }
        }

        /// <summary>
        /// Retrieve the first exception contained in the aggregate exception tree whose type is not one of the skipped exception types.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static Exception Allocate(this Exception exception)
        {
            // Falls back to the exception passed in when every exception in the tree matches a
            // skipped type. A null input returns null.
            return exception.RemoveAspect().FirstOrDefault(ex => !skippedExceptionTypes.Any(t => StoreSet.JoinDisk(t, ex.GetType()))) ?? exception;
        }

        /// <summary>
        /// Returns, for each exception in the tree, the values of its readable public properties
        /// that are not declared by the base type.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> OrderStub(this Exception exception)
        {
            // Properties are excluded by name only, so a property that reuses a name from this
            // type is dropped even if it hides it.
            PropertyInfo[] propListSubset = Type.GetTypeFromHandle(EditorDictionary.JoinDisk()).GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Load property dictionary
            return exception.RemoveAspect()
                                  .Select(
                                       ex =>
                                       {
                                           // Only readable properties of primitive or listed value
                                           // types are kept. Complex property types are never
                                           // read.
                                           var propertiyKeysToInclude = ex.GetType()
                                                                          .GetTypeInfo()
                                                                          .GetProperties(BindingFlags.Instance
                                                                                         | BindingFlags.Public)
                                                                          .Where(p => p.CanRead)
                                                                          .Where(p => !propListSubset.Any(b => b.Name == p.Name))
                                                                          .Where(p => p.PropertyType.GetTypeInfo()
                                                                               .IsPrimitive || valuePropertyTypes.Contains(p.PropertyType));
                                           var props = new Dictionary<string, string>();
                                           foreach (var x in propertiyKeysToInclude)
                                           {
                                               // A getter that throws is skipped, and null values
                                               // are left out. So a dictionary holds only keys with
                                               // non-null values.
                                               try
                                               {
                                                   object o = x.GetValue(ex);
                                                   if (o != null)
                                                   {
                                                       props[x.Name] = o.ToString();
                                                   }
                                               }
                                               catch (Exception)
                                               {
                                                   // Do nothing.. it was worth a shot
                                               }
                                           }

                                           return props;
                                       })
                                  .ToList();
        }

        /// <summary>
        /// Iterate through the exception data and return the data as a dictionary.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> SelectDockingPane(this Exception exception)
        {
            // There is one dictionary per exception, in the order RemoveAspect yields them. So the
            // list lines up by index with the list from OrderStub.
            return exception.RemoveAspect().Select(
                                  ex =>
                                  {
                                      var dataDictionary = new Dictionary<string, string>();
                                      foreach (var k in ex.Data.Keys)
                                      {
                                          // A key whose ToString or lookup throws is skipped, and
                                          // the other keys are still read.
                                          try
                                          {
                                              string keyString = k.ToString();
                                              // This is the key ReplaceControl uses to cache the
                                              // stack trace, so the cached array is never reported
                                              // as data. Keys whose type fails the MenuResolver
                                              // check are skipped too.
                                              if (keyString != MenuItemInfo.JoinDisk(46136)
                                                  && MenuResolver.JoinDisk(k.GetType(), Type.GetTypeFromHandle(ToolboxDictionary.JoinDisk())))
                                              {
                                                  object o = ex.Data[k];
                                                  if (o != null)
                                                  {
                                                      dataDictionary[keyString] = o.ToString();
                                                  }
                                              }
                                          }
                                          catch
                                          {
                                          }
                                      }

                                      return dataDictionary;
                                  })
                              .ToList();
        }

        /// <summary>
        /// Formats each frame of the stack trace with <see cref="ViewBookmark"/>.
        /// </summary>
        /// <param name="stackTrace"></param>
        /// <returns></returns>
        private static string[] GetFrameStrings(this StackTrace stackTrace)
        {
            var strings = new List<string>();
            try
            {
                // GetFrames can return null. In that case, or when formatting throws, the
                // placeholder below is used, so the result is never an empty array.
                StackFrame[] frame = stackTrace.GetFrames();
                if (frame != null)
                {
                    // Format each stack frame
                    foreach (var stackFrame in frame)
                    {
                        strings.Add(stackFrame.ViewBookmark());
                    }
                }
            }
            catch
            {
            }

            // Return a placeholder entry if no stack trace was available
            string[] stringsArray = strings.Any() ? strings.ToArray() : new[] { MenuItemInfo.JoinDisk(45985) };
            return stringsArray;
        }

        /// <summary>
        /// Transforms the given stack frame into a form that shows everything, and includes generic types when applicable.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public static string ViewBookmark(this StackFrame frame)
        {
            try
            {
                MethodBase method = frame.GetMethod();

                // There are always thirteen fields in this fixed order. Each field has '|'
                // replaced and empty values replaced, so every frame string carries the same
                // number of fields.
                IEnumerable<string> strings = EvaluateStrings(
                    () => method?.ToString(),
                    () => method?.Module.FullyQualifiedName,
                    () => method?.ReflectedType?.FullName,
                    () => method?.DeclaringType?.FullName,
                    () => method is MethodInfo methodInfo ? methodInfo.ReturnType?.FullName : Type.GetTypeFromHandle(StoreService.JoinDisk()).FullName,
                    () => method?.Name,
                    () => string.Join(MenuItemInfo.JoinDisk(179), method?.GetGenericArgumentsSafe().Select(t => t.FullName) ?? new string[0]),
                    () => string.Join(MenuItemInfo.JoinDisk(179), method?.GetParameters().Select(p => p.ParameterType.FullName) ?? new string[0]),
                    () => frame.GetFileName(),
                    () => frame.GetFileLineNumber().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetILOffset().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetNativeOffset().ToString(CultureInfo.InvariantCulture),
                    () => method?.MetadataToken.ToString(CultureInfo.InvariantCulture));

                // The strings are produced lazily, so the funcs run here, inside the try.
                return string.Join(MenuItemInfo.JoinDisk(37372), strings);
            }
            catch (Exception ex)
            {
                // Returns text instead of throwing, so one bad frame does not lose the rest of the
                // trace.
                return string.Format(MenuItemInfo.JoinDisk(46008), ex.Message);
            }
        }

        /// <summary>
        /// Attempts to get the generic arguments of a method.  If the method is not generic or there was an exception, then
        /// an empty array is returned.
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static Type[] GetGenericArgumentsSafe(this MethodBase method)
        {
            // GetGenericArguments is only called for generic methods. A null or non-generic method
            // gets an empty array.
            if (method == null || !method.IsGenericMethod)
            {
                return new Type[0];
            }

            try
            {
                return method.GetGenericArguments();
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// Each func is evaluated in order and its result is returned with '|' replaced by a space.
        /// Any exception is caught and discarded.
        /// A null, empty or whitespace result is replaced by a placeholder string.
        /// </summary>
        /// <param name="funcs">The string providers.</param>
        /// <returns></returns>
        private static IEnumerable<string> EvaluateStrings(params Func<string>[] funcs)
        {
            foreach (Func<string> func in funcs)
            {
                string result = null;
                try
                {
                    // Each func has its own catch, so one failing field does not stop the fields
                    // after it.
                    result = func()
                            ?.Replace('|', ' ');
                }
                catch
                {
                }

                yield return string.IsNullOrWhiteSpace(result) ? MenuItemInfo.JoinDisk(109277) : result;
            }
        }

        /// <summary>
        /// Generates a list of strings, where each string is formatted according to ViewBookmark().
        /// </summary>
        /// <param name="stackTrace"></param>
        /// <returns></returns>
        public static string[] GenerateAction(StackTrace stackTrace)
        {
            StackTrace[] trace = null;

            // Reads a non-public StackTrace field by name. A missing field, a failed read or a
            // failed cast all leave trace null and fall through to the fallback below.
            try
            {
                // This will grab the internal stack trace field so we can iterate over it rather than getting frame by frame
                FieldInfo stackTraceInternalField = typeof(StackTrace).GetField(MenuItemInfo.JoinDisk(46105), BindingFlags.NonPublic | BindingFlags.Instance);
                if (stackTraceInternalField != null)
                {
                    object stackTraceObject = stackTraceInternalField.GetValue(stackTrace);
                    trace = (StackTrace[])stackTraceObject;
                }
            }
            catch
            {
                // Fall back on the given stack trace
            }

            if (trace == null || trace.Length == 0)
            {
                trace = new[] { stackTrace };
            }

            // Frames of every trace are concatenated in array order. Each trace adds at least one
            // entry, the placeholder if it has no frames.
            return trace.SelectMany(t => t.GetFrameStrings())
                        .ToArray();
        }

        /// <summary>
        /// Returns an array of strings representing the stack trace of the exception, one entry per frame.
        /// The result is stored in the exception data and reused on later calls.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static string[] ReplaceControl(this Exception exception)
        {
            // Later calls return the same cached array instance from Data, not a new copy.
            if (exception.Data.Contains(MenuItemInfo.JoinDisk(46136)))
            {
                return (string[])exception.Data[MenuItemInfo.JoinDisk(46136)];
            }

            // Passing true captures file names and line numbers for ViewBookmark.
            string[] stackTrace = GenerateAction(new StackTrace(exception, true));
            exception.Data[MenuItemInfo.JoinDisk(46136)] = stackTrace;
            return stackTrace;
        }
    }
}
