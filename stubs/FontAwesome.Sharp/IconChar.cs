// Stand-in for FontAwesome.Sharp (not served by any registry here): the icon names the program uses.
// The icon font itself is not shipped, so the icons are blank; the names only select which one would be drawn.
namespace FontAwesome.Sharp
{
    public enum IconChar
    {
        None,
        Bars,
        Book,
        ChalkboardUser,
        ChartBar,
        CheckDouble,
        ClockRotateLeft,
        CompassDrafting,
        FileLines,
        Gears,
        House,
        Print,
        RightFromBracket,
        School,
        Sliders,
        UserGraduate,
        UsersGear
    }
}
