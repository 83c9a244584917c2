namespace MetaUI {
    /// <summary>
    /// Specifies whether any given property defined on a type should be visible by default in a UI.
    /// </summary>
    public enum MemberInclusion
    {
        /// <summary>
        /// Only properties whose getter or setter has a <see cref="MetaSettingAttribute"/> should be displayed.
        /// </summary>
        OptIn,
        /// <summary>
        /// All properties but those whose getter or setter has a <see cref="NoMetaSettingAttribute"/> should be displayed.
        /// </summary>
        OptOut,
    }
}
