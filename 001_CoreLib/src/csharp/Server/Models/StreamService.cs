namespace CoreLib
{
    /// <summary>
    /// The SQLite session storage (the <see cref="DriveEventArgs"/> that <see cref="DiskCollection"/> works for).
    /// Declared here so the types that name it compile; the storage itself comes with the persistence step.
    /// </summary>
    public class StreamService
    {
    }
}
