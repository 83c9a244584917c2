/*
 * Interface with one async JoinDisk that takes a Stream and ActivatorEventArgs and yields a
 * string.
 */
using System.Threading.Tasks;

namespace CoreLib
{
    public interface TreeNodeStream {
        Task<string> JoinDisk(System.IO.Stream stream, ActivatorEventArgs args);
    }
}
