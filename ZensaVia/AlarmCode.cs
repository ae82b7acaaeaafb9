/*
 * Holds one alarm code number with Chinese and English names and solution texts.
 */
namespace ZensaVia
{
    public class AlarmCode
    {
        public int    Code        { get; set; }
        public string NameCn      { get; set; }
        public string NameEn      { get; set; }
        public string SolutionCn  { get; set; }
        public string SolutionEn  { get; set; }
    }
}
