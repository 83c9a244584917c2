namespace CoreLib
{
    /// <summary>
    /// What a <see cref="ServerResolver"/> is given and hands back. Nothing calls a member of it; declared here so
    /// the interface that names it compiles.
    /// </summary>
    public interface IconProvider
    {
    }
}
