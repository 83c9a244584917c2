/*
 * Delegate type for handlers receiving an ExceptionBundle, the type
 * IPingServer.CreateSupportTicketExceptionBundle returns.
 */
namespace CoreLib
{
    using Seldevel.ExceptionManagement;

    public delegate void ToolboxSerializer(ExceptionBundle bundle);
}
