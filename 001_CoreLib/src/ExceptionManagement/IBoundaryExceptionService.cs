/*
 * Exposes a single event, StrandedServerException, typed by the SelectionLoader delegate.
 */
using CoreLib;

namespace Seldevel.ExceptionManagement
{
    public interface IBoundaryExceptionService
    {
        event SelectionLoader StrandedServerException;
    }
}
