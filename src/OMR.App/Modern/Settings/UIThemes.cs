/*
 * Declares two UI themes; Light, listed first, is zero and the default.
 */
namespace OMR.App.Modern.Settings;

public enum UITheme
{
    Light,
    Dark
}
