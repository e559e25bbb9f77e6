/*
 * Holds the shell's theme, font size, zoom, accessibility, focus, text direction and custom theme
 * and branding file settings as plain mutable properties, with a one-line text form.
 */
namespace com.sap.nw.nwbc.settings
{
    /// <summary>
    /// The shell's appearance and accessibility settings that the GUI sessions follow.
    /// </summary>
    public class AccSettings
    {
        public string Theme { get; set; }
        public double FontSize { get; set; }
        /// <summary>
        /// Zoom in percent.
        /// </summary>
        public int OpticalZoom { get; set; } = 100;
        public bool IsAccMode { get; set; }
        public bool IsAnimatedFocusOn { get; set; }
        public bool IsRtl { get; set; }
        public string BrandingImageFileLocation { get; set; }
        public string CustomThemeFileLocation { get; set; }
        public string CustomTheme { get; set; }

        public override string ToString()
        {
            // A null string property prints as nothing, so an unset theme gives "Theme=;".
            // OpticalZoom gets a percent sign, so 125 gives "OpticalZoom=125%". FontSize is
            // formatted in the current culture.
            return "Theme=" + Theme + "; FontSize=" + FontSize + "; OpticalZoom=" + OpticalZoom + "%; AccMode=" + IsAccMode
                + "; AnimatedFocus=" + IsAnimatedFocusOn + "; Rtl=" + IsRtl + "; BrandingImage=" + BrandingImageFileLocation
                + "; CustomTheme=" + CustomTheme + " (" + CustomThemeFileLocation + ")";
        }
    }
}
