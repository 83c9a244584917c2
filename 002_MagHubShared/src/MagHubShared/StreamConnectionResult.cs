namespace MagHubShared
{
    /// <summary> The outcome of opening a hub client's message stream. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class StreamConnectionResult
    {
        public bool IsConnected { get; set; }
        public string ErrorMessage { get; set; }
    }
}
