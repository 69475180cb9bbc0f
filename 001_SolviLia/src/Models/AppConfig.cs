/*
 * Top-level container for a version string, the export time, the theme name and the list of
 * per-board configurations.
 */
namespace SolviLia.Models
{
    public class AppConfig
    {
        public string Version { get; set; } = "1.0";
        /// <summary>
        /// Set from the local clock when the instance is created.
        /// </summary>
        public DateTime ExportDate { get; set; } = DateTime.Now;
        public string Theme { get; set; } = "Dark";
        public List<BoardConfig> Boards { get; set; } = new();
    }
}
