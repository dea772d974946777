/*
 * Turns a theme name into frozen WPF brushes stored as application-wide resources. Apply first
 * builds a light or dark base palette keyed by resource name. For purple, blue and green it then
 * overwrites the neutral entries with tinted values. Last, it writes one brush per key and derives
 * a translucent ReadingSurface brush from the final Canvas colour.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FenneVio.App;

/// <summary>Пять палитр одним набором ресурсов.</summary>
internal static class AppearanceTheme
{
    internal static void Apply(string theme)
    {
        // For any name outside the five palettes, Checked throws IOException.
        if (new AppearanceSettings(theme).Checked() is not
            { Theme: "graphite" or "purple" or "blue" or "green" or "light" }) return;
        var light = theme == "light";
        // Graphite takes the fallback arm, so graphite and light differ in their accent colours
        // and in the base palette below.
        var (accent, primary) = theme switch {
            "purple" => ("#C5B5D5", "#D9CEE4"),
            "blue" => ("#92BBFF", "#D0E2FF"),
            "green" => ("#83D9B4", "#C8F4DF"),
            "light" => ("#6152B0", "#DDD5F5"),
            _ => ("#C6CBD5", "#E7E9EE")
        };
        // Keys with a single literal, such as PrimaryInk, are the same in the light and dark
        // palettes.
        var values = new Dictionary<string, string> {
            ["Canvas"] = light ? "#F5F6F8" : "#101114", ["Surface"] = light ? "#FFFFFF" : "#17181D",
            ["Elevated"] = light ? "#EBEDF2" : "#22242B", ["Line"] = light ? "#D1D5DE" : "#30323B",
            ["Ink"] = light ? "#171922" : "#F3F4F7", ["Muted"] = light ? "#586171" : "#A4A8B6",
            ["Hover"] = light ? "#D8DDE8" : "#373A45", ["Selected"] = light ? "#E9E4F5" : "#2B2D38",
            ["Pressed"] = light ? "#CCD2DF" : "#454A58", ["HoverBorder"] = light ? "#8B91A2" : "#777E90",
            ["PrimaryHover"] = light ? "#D1C6EE" : "#FFFFFF", ["PrimaryPressed"] = light ? "#C5B7E5" : "#CDD1DB",
            ["SidebarSurface"] = light ? "#EEF0F4" : "#141519", ["PrimaryInk"] = "#171922",
            ["CheckInk"] = light ? "#FFFFFF" : "#171922", ["Accent"] = accent, ["Primary"] = primary
        };
        // Graphite and light keep the base values. Only the three tinted dark themes replace the
        // surface, line, muted and interaction colours.
        if (theme is "purple" or "blue" or "green") {
            var (canvas, surface, elevated, line, muted) = theme switch {
                "purple" => ("#17151C", "#1E1B24", "#28232F", "#3C3546", "#B9B1C1"),
                "blue" => ("#111620", "#171E2B", "#212C3B", "#334258", "#ABBAD0"), _ => ("#101A17", "#16231D", "#213229", "#344B3D", "#AFC6B9")
            };
            values["Canvas"] = canvas; values["Surface"] = surface; values["Elevated"] = elevated; values["Line"] = line; values["Muted"] = muted;
            // In tinted themes, Selected reuses the Elevated tint instead of having its own value.
            values["Selected"] = elevated;
            var (hover, pressed, hoverBorder, primaryHover, primaryPressed, sidebar) = theme switch {
                "purple" => ("#3D3548", "#4B4059", "#8C7D9D", "#E7DFEE", "#C4B6D2", "#1C1922"),
                "blue" => ("#32445B", "#405570", "#7895B5", "#E3EEFF", "#B4CEE9", "#151C28"), _ => ("#344B3E", "#415E4C", "#7B9E89", "#E4FFEF", "#ADD9C3", "#14201A")
            };
            values["Hover"] = hover; values["Pressed"] = pressed; values["HoverBorder"] = hoverBorder;
            values["PrimaryHover"] = primaryHover; values["PrimaryPressed"] = primaryPressed; values["SidebarSurface"] = sidebar;
        }
        foreach (var item in values)
        {
            // Freezing makes each brush immutable, so one instance can be shared by every element
            // that uses the key.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Value)); brush.Freeze();
            Application.Current.Resources[item.Key] = brush;
        }
        // Reads Canvas after the overrides, so a tinted theme gets a tinted reading surface.
        var reading = (Color)ColorConverter.ConvertFromString(values["Canvas"]);
        // An alpha of 179 out of 255 is about 70% opacity. For graphite, this turns #101114 into
        // #B3101114.
        reading.A = 179;
        var readingBrush = new SolidColorBrush(reading); readingBrush.Freeze();
        Application.Current.Resources["ReadingSurface"] = readingBrush;
    }
}
