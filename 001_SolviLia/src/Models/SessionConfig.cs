/*
 * Light counterpart of AppConfig: only the theme and each board's label, port, id and last
 * connection time, with no peripheral settings.
 */
namespace SolviLia.Models
{
    public class SessionConfig
    {
        public string Theme { get; set; } = "Dark";
        public List<SessionBoardEntry> Boards { get; set; } = new();
    }

    public class SessionBoardEntry
    {
        public string Label { get; set; } = "";
        public string PortName { get; set; } = "";
        public string BoardId { get; set; } = "uno";
        public DateTime? LastConnected { get; set; }
    }
}
