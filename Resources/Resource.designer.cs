// Stand-in for the Resource class that Xamarin.Android's build generates (Resources/Resource.designer.cs):
// generated-style ids, as aapt would number them: type drawable = 0x7f02, type layout = 0x7f03,
// entries in alphabetical (lower-cased) order of their file names from 0x7f020000 upward.
// Drawables: one for each Resource.Drawable name in src/, each a file Resources/drawable/<name>.png.
#pragma warning disable 1591

namespace VELRINIX
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int airbases = 0x7f020000;
            public const int aircraft = 0x7f020001;
            public const int Beacarium = 0x7f020002;
            public const int Beacarium_Tutorial_01_ASuW = 0x7f020003;
            public const int Beacarium_Tutorial_02_ASW = 0x7f020004;
            public const int Beacarium_Tutorial_03_Air = 0x7f020005;
            public const int Beacarium_Tutorial_04_Capstone = 0x7f020006;
            public const int blankbox_h = 0x7f020007;
            public const int blankbox_v = 0x7f020008;
            public const int clouds = 0x7f020009;
            public const int clouds_high = 0x7f02000a;
            public const int counters = 0x7f02000b;
            public const int hangar = 0x7f02000c;
            public const int markers = 0x7f02000d;
            public const int mileage = 0x7f02000e;
            public const int mines = 0x7f02000f;
            public const int missilesites = 0x7f020010;
            public const int ports = 0x7f020011;
            public const int seacraft = 0x7f020012;
            public const int sunk = 0x7f020013;
            public const int TB_Help = 0x7f020014;
            public const int TB_New = 0x7f020015;
            public const int unit_name = 0x7f020016;
            public const int unknown = 0x7f020017;
            public const int water = 0x7f020018;
            public const int water_high = 0x7f020019;
        }

        public partial class Layout
        {
            // The one layout: a plain one-line text list row. AirOperationDialog passes it to ArrayAdapter<string>.
            public const int list_item = 0x7f030000;
        }
    }
}
