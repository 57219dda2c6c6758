/*
 * Holds the app's current color palette and fonts as shared static state, switching between a dark
 * and a light set of colors. Apply resolves a "light", "dark" or "system" mode and reads the
 * Windows personalization setting from the registry for "system". It rebuilds the palette and
 * clears the font cache only when darkness flips, and ApplyIfSystemChanged repeats the registry
 * check while in system mode. Subscribers to Changed are told after each switch and read the
 * public color fields directly. Helpers pick battery-level and status colors, choose
 * black-or-white text by luminance contrast, and hand out cached fonts that are disposed on each
 * palette switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;

namespace DeviceBattery
{
    internal static class Theme
    {
        /// <summary>
        /// Registry path under the current user whose AppsUseLightTheme and SystemUsesLightTheme
        /// values IsSystemDark reads.
        /// </summary>
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>
        /// Starts true to match ApplyPalette(true) in the static constructor, so the palette stays
        /// dark until Apply or ApplyIfSystemChanged reads the system setting, even though _mode
        /// starts as "system".
        /// </summary>
        private static bool _isDark = true;
        private static bool _initialized;
        private static string _mode = "system";
        /// <summary>
        /// Lock object guarding every read and write of _paintFonts, so a lookup or insert cannot
        /// interleave with the reset's dispose-and-clear.
        /// </summary>
        private static readonly object FontGate = new object();
        /// <summary>
        /// Cache keyed by "size×100|style" strings; its fonts belong to the cache and are disposed
        /// by ResetPaintFonts.
        /// </summary>
        private static readonly Dictionary<string, Font> _paintFonts = new Dictionary<string, Font>(StringComparer.Ordinal);

        /// <summary>
        /// Palette fields are plain mutable statics overwritten in place by ApplyPalette, so
        /// anything that copied a value must read it again after Changed.
        /// </summary>
        public static Color Background;
        public static Color PanelTop;
        public static Color PanelBottom;
        public static Color Card;
        public static Color CardTop;
        public static Color CardBottom;
        public static Color CardHoverTop;
        public static Color CardHoverBottom;
        public static Color CardBorder;
        public static Color CardHover;
        public static Color Border;
        public static Color Divider;
        public static Color Track;
        public static Color HeaderTop;
        public static Color HeaderBottom;
        public static Color Input;
        public static Color List;
        public static Color TabHeader;
        public static Color TabSelected;
        public static Color Button;
        public static Color ButtonHover;
        public static Color Chip;
        public static Color Text;
        public static Color Muted;
        public static Color Faint;
        public static Color Green;
        public static Color Yellow;
        public static Color Orange;
        public static Color Red;
        public static Color Blue;
        public static Color Purple;
        public static Color Charging;

        /// <summary>
        /// Fills every color field before any member can be read, because the fields have no
        /// initializers.
        /// </summary>
        static Theme()
        {
            ApplyPalette(true);
            _initialized = true;
        }

        public static bool IsDark
        {
            get { return _isDark; }
        }

        public static string Mode
        {
            get { return _mode; }
        }

        /// <summary>
        /// Raised with a null sender after the palette switches or the mode string changes.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Matching ignores case, and null, empty or unrecognised text falls back to "system". For
        /// example, "DARK" gives "dark" and "auto" gives "system".
        /// </summary>
        public static string NormalizeMode(string value)
        {
            if (string.Equals(value, "light", StringComparison.OrdinalIgnoreCase))
            {
                return "light";
            }

            if (string.Equals(value, "dark", StringComparison.OrdinalIgnoreCase))
            {
                return "dark";
            }

            return "system";
        }

        public static void Apply(string mode)
        {
            string normalized = NormalizeMode(mode);
            bool modeChanged = !string.Equals(_mode, normalized, StringComparison.Ordinal);
            _mode = normalized;

            // Only "system" consults the registry; "light" always yields false.
            bool nextDark = normalized == "dark" || (normalized == "system" && IsSystemDark());
            // When darkness flips, the palette is rebuilt and cached fonts are dropped before
            // Changed fires, so handlers repaint with the new colors. The early return keeps
            // Changed from firing twice.
            if (!_initialized || nextDark != _isDark)
            {
                _isDark = nextDark;
                ApplyPalette(nextDark);
                ResetPaintFonts();
                _initialized = true;
                RaiseChanged();
                return;
            }

            // A new mode label still notifies even when darkness is unchanged. On a dark system,
            // going from "system" to "dark" leaves nextDark true and sets modeChanged true, so
            // only Changed is raised.
            if (modeChanged)
            {
                RaiseChanged();
            }
        }

        /// <summary>
        /// Re-reads the system setting only in "system" mode. It returns true only when it switched
        /// the palette, reset fonts and raised Changed; a fixed mode or an unchanged setting
        /// returns false.
        /// </summary>
        public static bool ApplyIfSystemChanged()
        {
            if (!string.Equals(_mode, "system", StringComparison.Ordinal))
            {
                return false;
            }

            bool nextDark = IsSystemDark();
            if (nextDark == _isDark)
            {
                return false;
            }

            _isDark = nextDark;
            ApplyPalette(nextDark);
            ResetPaintFonts();
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Both registry values use 0 for dark and nonzero for light. AppsUseLightTheme wins and
        /// SystemUsesLightTheme is only a fallback. A missing key, missing values or any exception,
        /// including a value Convert.ToInt32 rejects, yields false, which means light.
        /// </summary>
        public static bool IsSystemDark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    if (key != null)
                    {
                        object apps = key.GetValue("AppsUseLightTheme");
                        if (apps != null)
                        {
                            return Convert.ToInt32(apps) == 0;
                        }

                        object system = key.GetValue("SystemUsesLightTheme");
                        if (system != null)
                        {
                            return Convert.ToInt32(system) == 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Bands use inclusive upper bounds: 0–10 gives Red, 11–25 Orange, 26–50 Yellow, and 51 or
        /// above Green. Negative values also give Red.
        /// </summary>
        public static Color LevelColor(int percent)
        {
            if (percent <= 10)
            {
                return Red;
            }

            if (percent <= 25)
            {
                return Orange;
            }

            if (percent <= 50)
            {
                return Yellow;
            }

            return Green;
        }

        /// <summary>
        /// With auto coloring off, the stored custom ARGB value is forced fully opaque, so a saved
        /// color with zero alpha still draws visibly.
        /// </summary>
        public static Color AccentColor(int percent)
        {
            if (AppSettings.Current.AutoColor)
            {
                return LevelColor(percent);
            }

            return Color.FromArgb(255, Color.FromArgb(AppSettings.Current.CustomColorArgb));
        }

        /// <summary>
        /// Charging devices get the Charging color only with auto coloring; otherwise they share
        /// the custom accent with online devices. Unsupported and BluetoothOff use a fixed grey
        /// that is the same in both palettes, and any status not listed falls to Muted.
        /// </summary>
        public static Color StatusColor(DeviceStatus status, int percent)
        {
            switch (status)
            {
                case DeviceStatus.Charging:
                    return AppSettings.Current.AutoColor ? Charging : AccentColor(percent);
                case DeviceStatus.Online:
                    return AccentColor(percent);
                case DeviceStatus.Sleeping:
                case DeviceStatus.Stale:
                case DeviceStatus.Offline:
                    return Faint;
                case DeviceStatus.Unsupported:
                case DeviceStatus.BluetoothOff:
                    return Color.FromArgb(148, 163, 184);
                case DeviceStatus.Error:
                    return Red;
                default:
                    return Muted;
            }
        }

        // WCAG-style picker for text drawn over a given background.
        public static Color ContrastText(Color background)
        {
            // Compares the contrast ratio against white (luminance 1) with the ratio against pure
            // black. A white background gives onWhite 1 and onDark 21, so dark text; black gives
            // 21 and 1, so white. The two ratios meet near luminance 0.179, and at or above that
            // near-black text wins.
            double lum = RelativeLuminance(background);
            double onWhite = 1.05 / (lum + 0.05);
            double onDark = (lum + 0.05) / 0.05;
            return onDark >= onWhite ? Color.FromArgb(24, 26, 31) : Color.White;
        }

        /// <summary>
        /// Recomputed on every read, so it follows Blue after a palette switch.
        /// </summary>
        public static Color AccentForeground
        {
            get { return ContrastText(Blue); }
        }

        /// <summary>
        /// Weighted sum of the linearised channels with the standard relative-luminance weights,
        /// ignoring alpha. The result runs from 0 for black to 1 for white.
        /// </summary>
        public static double RelativeLuminance(Color color)
        {
            double r = Linear(color.R);
            double g = Linear(color.G);
            double b = Linear(color.B);
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        /// <summary>
        /// Converts an 8-bit sRGB channel to linear light. Small values scale linearly and larger
        /// ones go through the 2.4 power curve, so 0 maps to 0 and 255 to 1.
        /// </summary>
        private static double Linear(int channel)
        {
            double c = channel / 255d;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// The border uses the same black-or-white choice as ContrastText so it stands out on the
        /// background; dim lowers alpha from 120 to 80.
        /// </summary>
        public static Color IconBorder(Color background, bool dim)
        {
            int alpha = dim ? 80 : 120;
            Color contrast = ContrastText(background);
            return contrast == Color.White
                ? Color.FromArgb(alpha, 255, 255, 255)
                : Color.FromArgb(alpha, 24, 26, 31);
        }

        /// <summary>
        /// Returns a new Font on every call, which the caller owns and must dispose. If
        /// constructing the first family throws, the same size and style are tried with Segoe UI.
        /// </summary>
        public static Font UiFont(float size, FontStyle style)
        {
            try
            {
                return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
            }
            catch (Exception)
            {
                return new Font("Segoe UI", size, style, GraphicsUnit.Point);
            }
        }

        /// <summary>
        /// Returns shared cached fonts, so callers must not dispose them. They should not be kept
        /// across a palette switch, because ResetPaintFonts disposes them.
        /// </summary>
        public static Font PaintFont(float size, FontStyle style)
        {
            // Size is scaled by 100 and truncated, so 9f and 9.004f share the key "900|0", and the
            // cached font keeps the size of whichever call created it. Style is its integer flag
            // value, so Bold|Italic gives "…|3".
            int sizeKey = (int)(size * 100f);
            string key = sizeKey.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)style).ToString();
            lock (FontGate)
            {
                Font cached;
                if (_paintFonts.TryGetValue(key, out cached))
                {
                    return cached;
                }

                // Creation happens inside the lock, so two callers with the same key cannot each
                // insert a font.
                Font created = UiFont(size, style);
                _paintFonts[key] = created;
                return created;
            }
        }

        /// <summary>
        /// Runs when darkness flips. A failed Dispose is swallowed, so the remaining fonts are
        /// still disposed and the cache is still cleared.
        /// </summary>
        private static void ResetPaintFonts()
        {
            lock (FontGate)
            {
                foreach (KeyValuePair<string, Font> pair in _paintFonts)
                {
                    try
                    {
                        pair.Value.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }

                _paintFonts.Clear();
            }
        }

        /// <summary>
        /// Uses pixel units rather than points and is not cached, so each call returns a new Font
        /// the caller must dispose.
        /// </summary>
        public static Font IconFont(float size, FontStyle style)
        {
            return new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
        }

        private static void RaiseChanged()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler handler = Changed;
            if (handler != null)
            {
                // A handler's exception does not reach Apply's caller. A multicast delegate stops
                // at the first exception, so handlers after it in the list do not run for that
                // change.
                try
                {
                    handler(null, EventArgs.Empty);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Overwrites every color field without locking or notifying; callers raise Changed
        /// afterwards. The light set uses deeper accent hues than the dark set.
        /// </summary>
        private static void ApplyPalette(bool dark)
        {
            if (dark)
            {
                Background = Color.FromArgb(24, 24, 27);
                PanelTop = Color.FromArgb(31, 32, 39);
                PanelBottom = Color.FromArgb(16, 17, 21);
                Card = Color.FromArgb(39, 39, 42);
                CardTop = Color.FromArgb(44, 45, 52);
                CardBottom = Color.FromArgb(35, 36, 42);
                CardHoverTop = Color.FromArgb(53, 54, 61);
                CardHoverBottom = Color.FromArgb(45, 46, 52);
                CardBorder = Color.FromArgb(63, 63, 70);
                CardHover = Color.FromArgb(48, 48, 52);
                Border = Color.FromArgb(63, 63, 70);
                Divider = Color.FromArgb(52, 53, 61);
                Track = Color.FromArgb(60, 62, 70);
                HeaderTop = Color.FromArgb(36, 38, 47);
                HeaderBottom = Color.FromArgb(25, 26, 32);
                Input = Color.FromArgb(43, 44, 51);
                List = Color.FromArgb(34, 35, 42);
                TabHeader = Color.FromArgb(31, 32, 39);
                TabSelected = Color.FromArgb(47, 49, 58);
                Button = Color.FromArgb(43, 44, 51);
                ButtonHover = Color.FromArgb(55, 57, 65);
                Chip = Color.FromArgb(58, 60, 68);
                Text = Color.FromArgb(244, 244, 245);
                Muted = Color.FromArgb(161, 161, 170);
                Faint = Color.FromArgb(148, 148, 158);
                Green = Color.FromArgb(34, 197, 94);
                Yellow = Color.FromArgb(245, 158, 11);
                Orange = Color.FromArgb(249, 115, 22);
                Red = Color.FromArgb(248, 113, 113);
                Blue = Color.FromArgb(96, 165, 250);
                Purple = Color.FromArgb(167, 139, 250);
                Charging = Color.FromArgb(56, 189, 248);
            }
            else
            {
                Background = Color.FromArgb(245, 247, 250);
                PanelTop = Color.FromArgb(255, 255, 255);
                PanelBottom = Color.FromArgb(238, 242, 247);
                Card = Color.FromArgb(255, 255, 255);
                CardTop = Color.FromArgb(255, 255, 255);
                CardBottom = Color.FromArgb(247, 249, 252);
                CardHoverTop = Color.FromArgb(252, 253, 255);
                CardHoverBottom = Color.FromArgb(242, 246, 252);
                CardBorder = Color.FromArgb(220, 226, 234);
                CardHover = Color.FromArgb(247, 250, 254);
                Border = Color.FromArgb(216, 222, 230);
                Divider = Color.FromArgb(226, 231, 238);
                Track = Color.FromArgb(226, 231, 239);
                HeaderTop = Color.FromArgb(255, 255, 255);
                HeaderBottom = Color.FromArgb(241, 245, 250);
                Input = Color.FromArgb(255, 255, 255);
                List = Color.FromArgb(255, 255, 255);
                TabHeader = Color.FromArgb(248, 250, 253);
                TabSelected = Color.FromArgb(231, 238, 249);
                Button = Color.FromArgb(255, 255, 255);
                ButtonHover = Color.FromArgb(241, 245, 251);
                Chip = Color.FromArgb(238, 242, 248);
                Text = Color.FromArgb(31, 35, 41);
                Muted = Color.FromArgb(95, 102, 115);
                Faint = Color.FromArgb(106, 114, 128);
                Green = Color.FromArgb(21, 128, 61);
                Yellow = Color.FromArgb(180, 95, 6);
                Orange = Color.FromArgb(194, 65, 12);
                Red = Color.FromArgb(220, 38, 38);
                Blue = Color.FromArgb(37, 99, 235);
                Purple = Color.FromArgb(124, 58, 237);
                Charging = Color.FromArgb(2, 132, 199);
            }
        }
    }
}
