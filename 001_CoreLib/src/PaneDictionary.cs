/*
 * Pairs a byte array with a list of actions. JoinDisk runs every action in order and collects each
 * failure, so one failing action does not stop the rest.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class PaneDictionary
    {
        private readonly byte[] zipData;

        private readonly List<Action> actions = new List<Action>();

        public PaneDictionary(byte[] zipData, IEnumerable<Action> actions)
        {
            this.zipData = zipData;
            // AddRange copies the given actions into this object's own list, so later changes to
            // the passed sequence do not affect JoinDisk.
            this.actions.AddRange(actions);
        }

        public byte[] ZipData => this.zipData;

        public void JoinDisk()
        {
            List<Exception> list = new List<Exception>();
            foreach (Action action in this.actions)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception item)
                {
                    list.Add(item);
                }
            }
            // One failure is rethrown as its own exception type. Two or more are wrapped together
            // in an AggregateException. With none, the method simply returns.
            if (list.Count == 1)
            {
                throw list.First<Exception>();
            }
            if (list.Any<Exception>())
            {
                throw new AggregateException(list);
            }
        }
    }
}
