/*
 * Exception with no message that ProjectInfo.JoinDisk throws when the workspace XML lacks a
 * required element.
 */
namespace CoreLib
{
    using System;

    public class ComponentStack : Exception
    {
        public ComponentStack()
            : base()
        {
        }
    }
}
