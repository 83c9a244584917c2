/*
 * Lists three ways of reaching a server: local, service or TCP.
 */
namespace Seldevel.Controller
{
    public enum ServerConnectionType
    {
        Local,
        Service,
        TCP
    }
}
