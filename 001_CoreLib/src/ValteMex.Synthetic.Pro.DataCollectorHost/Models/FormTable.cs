namespace CoreLib
{
    /// <summary>
    /// The trace-graph view model of a trace window (<see cref="ActivatorEventArgs.TraceGraphViewModel"/>).
    /// Declared here so the types that name it compile; its members come with the client view models.
    /// </summary>
    public class FormTable
    {
    }
}
