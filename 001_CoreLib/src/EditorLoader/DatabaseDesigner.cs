namespace CoreLib
{
    /// <summary>
    /// The configuration a <see cref="ConfigToken"/> reads from its token store. Declared here so the types that
    /// name it compile.
    /// </summary>
    public class DatabaseDesigner
    {
    }
}
