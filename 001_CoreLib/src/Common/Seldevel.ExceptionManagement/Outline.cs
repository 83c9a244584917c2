/*
 * Wraps an exception that arrives as a message plus a JSON bundle. The constructor deserializes
 * the bundle. If that throws, it builds a local bundle around a new exception that keeps the raw
 * JSON in its Data. Type checks and the displayed message then come from the bundle rather than
 * from the wrapper.
 */
using System;
using Newtonsoft.Json;

namespace CoreLib
{
    public class Outline : Exception
    {
        private Seldevel.ExceptionManagement.ExceptionBundle bundle;
        public Outline(string message, string bundleJson) : base(message)
        {
            try
            {
                Bundle = Newtonsoft.Json.JsonConvert.DeserializeObject<Seldevel.ExceptionManagement.ExceptionBundle>(bundleJson);
            }
            catch (Exception ex)
            {
                Exception exception = new Exception(MenuItemInfo.JoinDisk(45822), ex);
                exception.Data[MenuItemInfo.JoinDisk(45899)] = bundleJson;
                Bundle = new Seldevel.ExceptionManagement.ExceptionBundle(exception);
            }
        }

        public Seldevel.ExceptionManagement.ExceptionBundle Bundle
        {
            get => bundle;
            private set => bundle = value;
        }

        /// <summary>
        /// Matches by the type name stored in the bundle, compared with the full name of
        /// TException, not by this object's runtime type.
        /// </summary>
        public bool JoinDisk<TException>() where TException : Exception
        {
            return SelectionContext.JoinDisk(Bundle.ExceptionType, typeof(TException).FullName);
        }

        /// <summary>
        /// Falls back to the constructor's message when there is no bundle or it has no display
        /// message.
        /// </summary>
        public override string Message => Bundle?.DisplayMessage ?? base.Message;

        /// <summary>
        /// Walks the InnerException chain from the given exception and hands the first Outline
        /// found to NodeDictionary.JoinDisk; returns null when the chain ends without one.
        /// </summary>
        public static Outline RemoveAspect(Exception exception)
        {
            if (exception is Outline)
            {
                return NodeDictionary.JoinDisk(exception);
            }
            if (exception.InnerException != null)
            {
                return RemoveAspect(exception.InnerException);
            }
            return null;
        }
    }
}
