/*
 * Exception that carries a separate Title string alongside the base message.
 */
using System;

namespace CoreLib
{
    public class DeviceProvider : Exception
    {
        public DeviceProvider(string title, string msg) : base(msg)
        {
            this.Title = title;
        }
        public string Title { get; private set; }
    }
}
