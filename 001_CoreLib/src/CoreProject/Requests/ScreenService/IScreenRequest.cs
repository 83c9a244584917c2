/*
 * Remoting contract for a screen page request: the page name plus editable settings, working state
 * and request parameters, each carried as a serialized string beside an object form.
 */
namespace ScreenService
{
    #region Using Directives

    using System.Dynamic;
    using MetaUI;
    using Remoting;

    #endregion

    [Contract(1)]
    public interface IScreenRequest
    {
        [Member(1)]
        string Page { get; set; }

        [Member(2)]
        string SerializedEditableSettings { get; set; }

        MetaSettings EditableSettings { get; set; }

        [Member(3)]
        string SerializedWorkingStateData { get; set; }

        ExpandoObject WorkingStateData { get;
        }
        
        [Member(4)]
        string SerializedRequestParams { get; set; }

        ExpandoObject RequestParams { get; }

        /// <summary>
        /// The BeforeSerialize and AfterDeserialize hooks are where an implementer can keep each
        /// string in step with its object form.
        /// </summary>
        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();

        bool ForAlerts { get; }
    }
}
