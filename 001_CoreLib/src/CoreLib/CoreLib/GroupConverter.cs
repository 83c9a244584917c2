/*
 * Plain data holder with four settable properties and no behaviour of its own.
 */
namespace CoreLib
{
    public class GroupConverter
    {
        public ReferenceTable Type { get; set; }
        public EmulatorSettings Item { get; set; }
        public int Index { get; set; }
        public long SentinelID { get; set; }
    }
}
