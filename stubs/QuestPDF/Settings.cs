// Stands in for QuestPDF's Settings and LicenseType (the QuestPDF package is not served here):
// the licence type is held, nothing more.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }
}
