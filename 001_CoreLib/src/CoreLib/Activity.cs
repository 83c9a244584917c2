namespace CoreLib
{
    internal sealed class Activity
    {
        internal static string[] propStoreLength = new string[0];
    }
}
