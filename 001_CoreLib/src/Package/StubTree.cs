/*
 * Interface exposing a read-only string ID and a display name.
 */
namespace CoreLib
{
    public interface StubTree {
        string ID { get; }

        string DisplayName { get; }
    }
}
