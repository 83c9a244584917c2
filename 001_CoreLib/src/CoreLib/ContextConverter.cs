/*
 * Empty marker attribute; AlertTemplateDataSource tags its Collector and AlertAction properties
 * with it.
 */
using System;

namespace CoreLib
{
    public class ContextConverter : Attribute
    {
        public ContextConverter()
        {
        }
    }
}
