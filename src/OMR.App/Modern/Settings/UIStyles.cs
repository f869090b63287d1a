/*
 * Declares ten named UI styles; with no explicit values, Axolotl is zero and the default.
 */
namespace OMR.App.Modern.Settings;

public enum UIStyle
{
    Axolotl,
    FireOpal,
    Forest,
    Lisianthus,
    Neptune,
    Petunia,
    Ruby,
    Sky,
    Spinel,
    Supernova
}
