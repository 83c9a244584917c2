// Stand-in for LiteHtmlSharp (an HTML renderer for desktop UIs), which no registry serves. The project
// only names its container type in a UI interface; nothing here renders.
namespace LiteHtmlSharp
{
    /// <summary>The renderer's document container.</summary>
    public class Container
    {
    }
}
