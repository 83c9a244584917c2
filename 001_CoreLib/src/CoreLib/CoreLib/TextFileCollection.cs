/*
 * Holds a fixed name and description plus a JoinDisk flag that starts true. Changing the flag
 * raises RemoveAspect with this instance. Handlers are added and removed without locks through
 * compare-and-swap loops.
 */
using System;

namespace CoreLib
{
    public class TextFileCollection
    {
        private bool joinDisk = true;
        private Action<TextFileCollection> removeAspect;

        public TextFileCollection(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }

        public bool JoinDisk
        {
            get
            {
                return joinDisk;
            }

            set
            {
                // Writing the current value again is ignored, so handlers see only real changes.
                if (joinDisk != value)
                {
                    joinDisk = value;
                    // The null-conditional call skips the event when no handler is subscribed.
                    removeAspect?.Invoke(this);
                }
            }
        }

        public event Action<TextFileCollection> RemoveAspect
        {
            add
            {
                Action<TextFileCollection> currentDeleg = removeAspect, prevDeleg;
                do
                {
                    prevDeleg = currentDeleg;
                    Action<TextFileCollection> newDeleg = (Action<TextFileCollection>)Delegate.Combine(prevDeleg, value);
                    // Installs the combined delegate only if the field still holds the snapshot.
                    // Otherwise the loop retries on the newer value, so concurrent subscriptions
                    // are not lost.
                    currentDeleg = System.Threading.Interlocked.CompareExchange(ref removeAspect, newDeleg, prevDeleg);
                } while (currentDeleg != prevDeleg);
            }
            remove
            {
                Action<TextFileCollection> currentDeleg = removeAspect, prevDeleg;
                do
                {
                    prevDeleg = currentDeleg;
                    // Removing the last handler leaves null.
                    Action<TextFileCollection> newDeleg = (Action<TextFileCollection>)Delegate.Remove(prevDeleg, value);
                    currentDeleg = System.Threading.Interlocked.CompareExchange(ref removeAspect, newDeleg, prevDeleg);
                } while (currentDeleg != prevDeleg);
            }
        }
    }
}
