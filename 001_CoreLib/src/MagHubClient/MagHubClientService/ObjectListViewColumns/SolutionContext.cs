/*
 * Abstract base for the list columns, holding the display settings a grid needs (names, captions,
 * hint, alignment, width, visibility, grid flags) plus the names of the stats to read. It acts as
 * an IComparer over rows so a column can sort them. Subclasses supply Compare and usually
 * RemoveAspect, which turns a row into cell text. Width writes go through the virtual SetAllocate,
 * letting numeric columns react to resizing, and opt-in JSON serialization stores only Name,
 * Visible and Allocate.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Seldevel.Model;
using System;

namespace CoreLib
{
    /// <summary>
    /// Only members marked JsonProperty are written, so captions, hints and stat lists are not
    /// stored and come from each column's constructor.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class SolutionContext : IComparer<TextFileEditor>
    {
        #region Constructor

        protected SolutionContext()
        {
        }

        #endregion

        #region Properties

        string name;
        [JsonProperty]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        string type;
        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        string hint;
        public string Hint
        {
            get { return this.hint; }
            set { this.hint = value; }
        }

        string caption;
        public string Caption
        {
            get { return this.caption; }
            set { this.caption = value; }
        }

        string menuCaption;
        public string MenuCaption
        {
            get { return this.menuCaption; }
            set { this.menuCaption = value; }
        }

        /// <summary>
        /// Measures the width of a text shown in the column
        /// </summary>
        Memory textMeasurer;
        public Memory TextMeasurer
        {
            get { return this.textMeasurer; }
            set { this.textMeasurer = value; }
        }

        /// <summary>
        /// The default combines both flags; text columns such as LineStack and PageSite narrow it
        /// to activeData.
        /// </summary>
        ComponentQueue gridType = ComponentQueue.firstContainer | ComponentQueue.activeData;
        public ComponentQueue GridType
        {
            get { return this.gridType; }
            set { this.gridType = value; }
        }

        /// <summary>
        /// Withing the column the value returned (set in subclasses)  
        /// will align left or right...
        /// </summary>
        FunctionList align;
        public FunctionList Align
        {
            get { return this.align; }
            set { this.align = value; }
        }

        /// <summary>
        /// Allow a column to be switched between visible and non-visible
        /// </summary>
        bool canChangeVisible = false;
        public bool CanChangeVisible
        {
            get { return this.canChangeVisible; }
            set { this.canChangeVisible = value; }
        }

        float sizeAbility = 0;
        public float SizeAbility
        {
            get { return this.sizeAbility; }
            set { this.sizeAbility = value; }
        }

        bool visible;
        [JsonProperty]
        public bool Visible
        {
            get { return this.visible; }
            set { this.visible = value; }
        }

        /// <summary>
        /// Width of whole column.
        /// </summary>
        protected float allocate;
        [JsonProperty]
        public float Allocate
        {
            get { return allocate; }
            // Routes through SetAllocate, so setting Allocate in a subclass constructor already
            // runs any override, such as ImageService's.
            set { SetAllocate(value); }
        }

        /// <summary>
        /// Can be overrriden to trim any sanity check 
        /// when setting the allocation
        /// </summary>
        protected virtual void SetAllocate(float value)
        {
            allocate = value;
        }

        /// <summary>
        /// Columns read only the first entry; when the array is null or empty, the RemoveAspect
        /// overrides in IconFactory and ImageService return an empty string.
        /// </summary>
        string[] statsNeeded;
        public string[] StatsNeeded
        {
            get { return this.statsNeeded; }
            set { this.statsNeeded = value; }
        }

        #endregion
        public abstract int Compare(TextFileEditor x, TextFileEditor y);

        /// <summary>
        /// The default cell text is empty; subclasses override it to render a row.
        /// </summary>
        public virtual string RemoveAspect(TextFileEditor r) => "";

        /// <summary>
        /// A shallow copy: the clone shares reference fields such as StatsNeeded and TextMeasurer
        /// with the original, so changing an array element affects both.
        /// </summary>
        public object OrderStub() => this.MemberwiseClone();
    }
}
