/*
 * Remoting contract for a screen reply: HTML, serialized traits, and the same settings and
 * working-state pairs as IScreenRequest, with matching serialization hooks.
 */
namespace ScreenService
{
    #region Using Directives

    using System.Dynamic;
    using MetaUI;
    using Remoting;

    #endregion

    [Contract(1)]
    public interface IScreenResponse
    {
        [Member(1)]
        string HTML { get; set; }

        [Member(2)]
        string SerializedTraits { get; set; }

        [Member(4)]
        string SerializedEditableSettings { get; set; }

        [Member(5)]
        string SerializedWorkingStateData { get; set; }

        /// <summary>
        /// EditableSettings and WorkingStateData carry no Member number, unlike their Serialized
        /// string twins.
        /// </summary>
        MetaSettings EditableSettings { get; set; }

        ExpandoObject WorkingStateData { get; }

        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();
    }
}
