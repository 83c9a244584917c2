/*
 * Remoting contract naming the collector whose configuration changed, plus that configuration's ID
 * and display name.
 */
namespace Seldevel.Controller{
    #region Using Directives

    using Remoting;
    
    #endregion

    [Contract(1)]
    public interface IConfigurationChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        string ConfigurationID { get; set; }

        [Member(3)]
        string ConfigurationName { get; set; }
    }
}
