namespace CoreLib
{
    // How FunctionFactory.WaitForPP2Async treats the sample dates it writes.
    public enum PP2DateObfuscationMode
    {
        Permanent
    }
}
