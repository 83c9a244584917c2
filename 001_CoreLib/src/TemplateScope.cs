namespace CoreLib
{
    public class TemplateScope
    {
        public TemplateScope()
        {
        }

        public MethodQueue NewTimeGraphVM { get; set; }
        public string CollectorID { get; set; }
        public int HostID { get; set; }
        public bool TimegraphAdded { get; set; }
    }
}
