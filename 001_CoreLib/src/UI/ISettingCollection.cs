namespace MetaUI {
    using System.Collections;

    /// <summary>
    /// An interface implemented by <see cref="MetaSettingMapper"/> to support <see cref="MetaSetting"/> instances whose 
    /// <see cref="MetaSetting.MetaType"/> property is set to <see cref="MetaSettingType.List"/>.  We need an explicit
    /// non-generic interface since there's no way (I haven't determined) to otherwise manipulate a list of objects
    /// whose contents you might not know at compile time.  At runtime, we simply extract all the properties from the
    /// underlying object and put them in a hash table, from which an instance of this interface can call <see cref="CreateElement"/>
    /// to create a new prototype by which <see cref="Insert"/> can add it to the collection.
    /// </summary>
    public interface ISettingCollection
    {
        /// <summary>
        /// An element name that the UI can use when it needs to refer to a single item in the collection.
        /// </summary>
        string ElementName { get; }
        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        void Clear();
        /// <summary>
        /// Inserts an item into the underlying collection, typically taking the actual object that had been created by 
        /// <see cref="CreateElement"/>, having had its properties set by the UI, and inserting that into the collection.
        /// </summary>
        void Insert(object item);
        /// <summary>
        /// Creates a new element of the type contained in the collection, but does not insert it into the collection.
        /// That's <see cref="Insert"/>'s job.
        /// </summary>
        object CreateElement();
        /// <summary>
        /// Returns the manipulation enumerator so that the UI can pass it back to <see cref="Insert"/>.  Needless to say,
        /// the object returned is of the same type as was returned by the <see cref="CreateElement"/> method.
        /// </summary>
        IEnumerator GetEnumerator();
    }
}
