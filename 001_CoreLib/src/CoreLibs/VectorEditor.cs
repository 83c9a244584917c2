/*
 * Interface of three asynchronous operations: JoinDisk and RemoveAspect yield strings, while
 * Allocate completes without any result.
 */
namespace CoreLib
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Threading.Tasks;

    #endregion

    public interface VectorEditor {
        Task<string> JoinDisk(Dictionary<string, string> values);

        Task<string> RemoveAspect(string value, bool flag);

        Task Allocate(string value);
    }
}
