/*
 * Holds two fixed color palettes and switches the app between them. Apply picks NodPalette or
 * GdiPalette and writes eleven of its colors into brushes in the application resources. It then
 * sets the root element's requested theme to Dark or Light to match and raises ThemeChanged, so
 * other code can read CurrentPalette. ApplyFromConfig does the same using the UseGdiTheme value
 * from the loaded config.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace DortaTor.Services;

public static class ThemeService
{
    /// <summary>
    /// Each palette is created once and reused. Apply only switches CurrentPalette between these
    /// two instances.
    /// </summary>
    private static readonly ThemePalette NodPalette = new(
        pageBackground: ColorHelper.FromArgb(0xFF, 0x12, 0x0D, 0x10),
        panelBackground: ColorHelper.FromArgb(0xFF, 0x1C, 0x11, 0x16),
        surfaceBackground: ColorHelper.FromArgb(0xFF, 0x17, 0x0E, 0x12),
        border: ColorHelper.FromArgb(0xFF, 0x58, 0x25, 0x2C),
        borderSoft: ColorHelper.FromArgb(0xFF, 0x3D, 0x1B, 0x22),
        primaryText: ColorHelper.FromArgb(0xFF, 0xF4, 0xEA, 0xEC),
        secondaryText: ColorHelper.FromArgb(0xFF, 0xE1, 0xCA, 0xCE),
        mutedText: ColorHelper.FromArgb(0xFF, 0xBD, 0x9A, 0xA0),
        subtleText: ColorHelper.FromArgb(0xFF, 0x92, 0x70, 0x77),
        selectedNavBackground: ColorHelper.FromArgb(0xFF, 0x46, 0x17, 0x1F),
        accent: ColorHelper.FromArgb(0xFF, 0xC4, 0x31, 0x38),
        titleBarHoverBackground: ColorHelper.FromArgb(0xFF, 0x36, 0x17, 0x1D),
        titleBarPressedBackground: ColorHelper.FromArgb(0xFF, 0x49, 0x1D, 0x26));

    private static readonly ThemePalette GdiPalette = new(
        pageBackground: ColorHelper.FromArgb(0xFF, 0xA9, 0xA0, 0x8B),
        panelBackground: ColorHelper.FromArgb(0xFF, 0xB7, 0xB0, 0x9D),
        surfaceBackground: ColorHelper.FromArgb(0xFF, 0xAE, 0xA7, 0x94),
        border: ColorHelper.FromArgb(0xFF, 0x84, 0x70, 0x46),
        borderSoft: ColorHelper.FromArgb(0xFF, 0x9A, 0x89, 0x60),
        primaryText: ColorHelper.FromArgb(0xFF, 0x26, 0x1F, 0x12),
        secondaryText: ColorHelper.FromArgb(0xFF, 0x3F, 0x34, 0x1F),
        mutedText: ColorHelper.FromArgb(0xFF, 0x59, 0x4A, 0x2F),
        subtleText: ColorHelper.FromArgb(0xFF, 0x6D, 0x5C, 0x3C),
        selectedNavBackground: ColorHelper.FromArgb(0xFF, 0x97, 0x8A, 0x68),
        accent: ColorHelper.FromArgb(0xFF, 0xA5, 0x80, 0x26),
        titleBarHoverBackground: ColorHelper.FromArgb(0xFF, 0xA8, 0x9B, 0x7B),
        titleBarPressedBackground: ColorHelper.FromArgb(0xFF, 0x99, 0x8A, 0x67));

    /// <summary>
    /// Until Apply runs, these defaults equal what Apply(false) would set: NodPalette with the flag
    /// false.
    /// </summary>
    public static ThemePalette CurrentPalette { get; private set; } = NodPalette;
    public static bool IsGdiThemeEnabled { get; private set; }
    /// <summary>
    /// Raised with a null sender, since the service is static, after the brushes and the requested
    /// theme have been updated.
    /// </summary>
    public static event EventHandler? ThemeChanged;

    public static void ApplyFromConfig(FrameworkElement? root = null)
    {
        // The config is loaded on every call, so the setting used is whatever is stored at that
        // moment.
        var config = AppServices.Config.Load();
        Apply(config.UseGdiTheme, root);
    }

    public static void Apply(bool useGdiTheme, FrameworkElement? root = null)
    {
        IsGdiThemeEnabled = useGdiTheme;
        CurrentPalette = useGdiTheme ? GdiPalette : NodPalette;

        // Only eleven colors are pushed as brushes. The two title bar colors are left for
        // consumers to read from CurrentPalette.
        UpdateBrush("AppPageBackgroundBrush", CurrentPalette.PageBackground);
        UpdateBrush("AppPanelBackgroundBrush", CurrentPalette.PanelBackground);
        UpdateBrush("AppSurfaceBackgroundBrush", CurrentPalette.SurfaceBackground);
        UpdateBrush("AppBorderBrush", CurrentPalette.Border);
        UpdateBrush("AppBorderSoftBrush", CurrentPalette.BorderSoft);
        UpdateBrush("AppPrimaryTextBrush", CurrentPalette.PrimaryText);
        UpdateBrush("AppSecondaryTextBrush", CurrentPalette.SecondaryText);
        UpdateBrush("AppMutedTextBrush", CurrentPalette.MutedText);
        UpdateBrush("AppSubtleTextBrush", CurrentPalette.SubtleText);
        UpdateBrush("AppSelectedNavBackgroundBrush", CurrentPalette.SelectedNavBackground);
        UpdateBrush("AppAccentBrush", CurrentPalette.Accent);

        // An explicit root wins; otherwise the main window's content is used. If neither exists,
        // the requested theme stays unchanged while the brushes still update.
        var fe = root ?? App.MainWindowInstance?.Content as FrameworkElement;
        if (fe is not null)
        {
            // GdiPalette pairs with Light and NodPalette with Dark, so built-in control styling
            // follows the same switch as the brushes.
            fe.RequestedTheme = useGdiTheme
                ? ElementTheme.Light
                : ElementTheme.Dark;
        }

        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// An existing SolidColorBrush is recolored in place, so elements already holding that brush
    /// object change without being reloaded. Only a missing key, or a value of another type, is
    /// replaced with a new brush, and elements already holding the old value do not see the
    /// replacement.
    /// </summary>
    private static void UpdateBrush(string key, Color color)
    {
        var resources = Application.Current.Resources;
        if (resources.ContainsKey(key) && resources[key] is SolidColorBrush brush)
        {
            brush.Color = color;
            return;
        }

        resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// An immutable set of thirteen named colors. Every property is get-only and set once by the
    /// constructor.
    /// </summary>
    public sealed class ThemePalette
    {
        public ThemePalette(
            Color pageBackground,
            Color panelBackground,
            Color surfaceBackground,
            Color border,
            Color borderSoft,
            Color primaryText,
            Color secondaryText,
            Color mutedText,
            Color subtleText,
            Color selectedNavBackground,
            Color accent,
            Color titleBarHoverBackground,
            Color titleBarPressedBackground)
        {
            PageBackground = pageBackground;
            PanelBackground = panelBackground;
            SurfaceBackground = surfaceBackground;
            Border = border;
            BorderSoft = borderSoft;
            PrimaryText = primaryText;
            SecondaryText = secondaryText;
            MutedText = mutedText;
            SubtleText = subtleText;
            SelectedNavBackground = selectedNavBackground;
            Accent = accent;
            TitleBarHoverBackground = titleBarHoverBackground;
            TitleBarPressedBackground = titleBarPressedBackground;
        }

        public Color PageBackground { get; }
        public Color PanelBackground { get; }
        public Color SurfaceBackground { get; }
        public Color Border { get; }
        public Color BorderSoft { get; }
        public Color PrimaryText { get; }
        public Color SecondaryText { get; }
        public Color MutedText { get; }
        public Color SubtleText { get; }
        public Color SelectedNavBackground { get; }
        public Color Accent { get; }
        public Color TitleBarHoverBackground { get; }
        public Color TitleBarPressedBackground { get; }
    }
}
