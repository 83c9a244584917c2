/*
 * Screen service: GetPage and DoAction each turn a request into a response, and two further
 * methods fetch named resources as bytes or as text.
 */
namespace ScreenService
{
    public interface IScreenService
    {
        IScreenResponse GetPage(IScreenRequest request);

        IScreenResponse DoAction(IScreenRequest request);

        byte[] GetBinaryResource(string resourceName);

        string GetStringResource(string resourceName);
    }
}
