/*
 * Data acquisition settings: two optional channel selections with labels, a sampling frequency
 * that starts at 0, and a timeout that starts at 30 seconds.
 */
namespace SolviLia.Models
{
    public class DaqConfig
    {
        public int? Channel1 { get; set; }
        public string Channel1Label { get; set; } = "";
        public int? Channel2 { get; set; }
        public string Channel2Label { get; set; } = "";
        public int FrequencyHz { get; set; }
        public int TimeoutSeconds { get; set; } = 30;
    }
}
