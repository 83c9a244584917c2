/*
 * Holds a token string together with a dictionary of named parameter values, and has no behavior
 * of its own.
 */
using System.Collections.Generic;
using Seldevel;
using Seldevel.Settings;
using Seldevel.Common;
using Seldevel.Model;

namespace Seldevel.Alerts.Actions
{
    public class AttachToken
    {
        public AttachToken()
        {
        }

        public string Token { get; set; }
        public Dictionary<string, object> Params { get; set; }
    }
}
