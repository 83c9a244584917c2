// Stand-in for the NGraphics drawing library, which no registry serves: only the types and members the
// project uses. Drawing calls are added with the code that draws (the client graphs).
namespace NGraphics
{
    /// <summary>A picture that can be saved.</summary>
    public interface IImage
    {
    }

    /// <summary>A canvas whose drawing becomes an <see cref="IImage"/>.</summary>
    public interface IImageCanvas
    {
    }

    /// <summary>What a shape is filled with.</summary>
    public abstract class Brush
    {
    }
}
