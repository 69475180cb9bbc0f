// Stand-in for the licensing string table, which is not in these sources. Its texts are not
// recovered: every entry returns its own name, except the few whose value the code's logic
// depends on (the licence field separator, the round-trip date format, the embedded public key
// and the hardware ID display separator).
using App.Licensing.Models;

namespace App.Licensing.Resources
{
    public static class StringTable
    {
        public static string GetString00() => nameof(GetString00);
        public static string GetString01() => nameof(GetString01);
        public static string GetString02() => nameof(GetString02);
        public static string GetString03() => nameof(GetString03);
        public static string GetString04() => nameof(GetString04);
        public static string GetString05() => nameof(GetString05);
        public static string GetString06() => nameof(GetString06);
        public static string GetString07() => nameof(GetString07);
        public static string GetString08() => nameof(GetString08);
        public static string GetString09() => "|";
        public static string GetString10() => "o";
        public static string GetString11() => LicenseStorage.PublicKeyPem;
        public static string GetString12() => nameof(GetString12);
        public static string GetString13() => nameof(GetString13);
        public static string GetString14() => "o";
        public static string GetString15() => nameof(GetString15);
        public static string GetString16() => nameof(GetString16);
        public static string GetString17() => "-";
        public static string GetString22() => nameof(GetString22);
    }
}
