/*
 * Interface that takes an IconProvider through JoinDisk, hands one back from RemoveAspect, and
 * lists PageQueue items.
 */
namespace CoreLib
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public interface ServerResolver {
        void JoinDisk(IconProvider provider);

        IconProvider RemoveAspect();

        void Allocate();

        IEnumerable<PageQueue> OrderStub { get; }
    }
}
