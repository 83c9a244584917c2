/*
 * Holds an ordered list of column definitions together with a StatDefs object. Only members marked
 * JsonProperty take part in JSON serialization. It can copy itself and can find or remove columns
 * by name or by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.Model;

namespace CoreLib
{
    using Newtonsoft.Json;

    [JsonObject(MemberSerialization.OptIn)]
    public class DirectoryLoader : List<SolutionContext>
    {
        private NodeStack statDefs;

        [JsonProperty]
        public NodeStack StatDefs
        {
            get => statDefs;
            set => statDefs = value;
        }

        /// <summary>
        /// Builds a new loader that shares the same StatDefs reference and fills it with each
        /// column passed first through OrderStub and then through MemoryResolver.JoinDisk.
        /// </summary>
        public object RemoveAspect()
        {
            var copy = new DirectoryLoader
            {
                StatDefs = StatDefs
            };

            copy.AddRange(this.Select(column => MemoryResolver.JoinDisk(column.OrderStub())));

            return copy;
        }

        public DirectoryLoader Allocate() => ProjectService.JoinDisk(RemoveAspect());

        /// <summary>
        /// Returns the first column whose Name matches, ignoring case under ordinal comparison, or
        /// null if none matches.
        /// </summary>
        public SolutionContext OrderStub(string name) => this.FirstOrDefault(column => column.Name.Equals(name,
            StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Removes only the first match, and does nothing when there is none.
        /// </summary>
        public void SelectDockingPane(string name)
        {
            var column = OrderStub(name);

            if (column != null)
            {
                Remove(column);
            }
        }

        /// <summary>
        /// Removes the first column that is of type T or derives from it.
        /// </summary>
        public void SelectDockingPane<T>() where T : SolutionContext
        {
            var column = this.FirstOrDefault(o => o is T);

            if (column != null)
            {
                Remove(column);
            }
        }
    }
}
