namespace MetaUI
{
    /// <summary>
    /// Identifies the type of <see cref="MetaSetting"/> to which an instance of <see cref="SettingTypeAttribute"/>
    /// refers. 
    /// </summary>
    public enum MetaSettingType
    {
        /// <summary>
        /// None is zero, so a defaulted MetaSettingType reads as None rather than String. Values
        /// follow declaration order: String is 1, Bool is 2, Int16 is 3, DateTime is 12, Timespan
        /// is 13 and List is 14. Inserting a member shifts every later value by one.
        /// </summary>
        None,
        /// <summary>
        /// A string value or a property whose UI-widget type is <see cref="MetaUI.PropertyUIType.Choice"/>.
        /// </summary>
        String,
        /// <summary>
        /// A Boolean value, typically the value of a Boolean read/write property.
        /// </summary>
        Bool,
        /// <summary>
        /// A 2-byte (short) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        Int16,
        /// <summary>
        /// A 4-byte (long) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        Int32,
        /// <summary>
        /// An 8-byte (very long) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        Int64,
        /// <summary>
        /// A 2-byte (unsigned short) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        UInt16,
        /// <summary>
        /// A 4-byte (unsigned long) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        UInt32,
        /// <summary>
        /// An 8-byte (unsigned very long) integer value, typically the value of a read/write property of one of these types.
        /// </summary>
        UInt64,
        /// <summary>
        /// A single precision floating point value, typically the value of a read/write property of one of these types.
        /// </summary>
        Float,
        /// <summary>
        /// A double precision floating point value, typically the value of a read/write property of one of these types.
        /// </summary>
        Double,
        /// <summary>
        /// A floating point value with many allotted digits points, typically the value of a read/write property of one of these types.
        /// </summary>
        Decimal,
        /// <summary>
        /// The value of a single <see cref="System.DateTime"/> instance.
        /// </summary>
        DateTime,
        /// <summary>
        /// The value of a single <see cref="System.TimeSpan"/> instance.
        /// </summary>
        Timespan,
        /// <summary>
        /// A read/write list of read/write sub-properties.
        /// </summary>
        List,
    }
}
