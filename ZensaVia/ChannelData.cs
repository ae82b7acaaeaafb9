/*
 * Holds eight nullable integer channel slots. A null slot means no value was set for that channel.
 */
namespace ZensaVia
{
    public class ChannelData
    {
        public int? Channel1 { get; set; }
        public int? Channel2 { get; set; }
        public int? Channel3 { get; set; }
        public int? Channel4 { get; set; }
        public int? Channel5 { get; set; }
        public int? Channel6 { get; set; }
        public int? Channel7 { get; set; }
        public int? Channel8 { get; set; }
    }
}
