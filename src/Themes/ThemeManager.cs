/*
 * Swaps the light or dark resource dictionary among a root element's merged dictionaries and saves
 * the choice in QldSettings.UiTheme. Apply replaces an existing theme dictionary at its own index,
 * or inserts the new one at index 0, where later merged dictionaries still override its keys.
 * Current changes only in Apply, and Toggle flips it.
 */
using System;
using System.Windows;
using QLDAutoCADPlugin.Configuration;

namespace QLDAutoCADPlugin.Themes
{
    public static class ThemeManager
    {
        private const string LightUri = "pack://application:,,,/QLDAutoCADPlugin;component/Themes/Light.xaml";
        private const string DarkUri = "pack://application:,,,/QLDAutoCADPlugin;component/Themes/Dark.xaml";

        public static AppTheme Current { get; private set; }

        public static void Apply(FrameworkElement root, AppTheme theme)
        {
            // A null root leaves both Current and the saved setting unchanged.
            if (root == null) return;
            Current = theme;

            var merged = root.Resources.MergedDictionaries;
            ResourceDictionary old = null;
            foreach (var d in merged)
            {
                var src = d.Source?.OriginalString ?? "";
                if (src.IndexOf("/Themes/Light.xaml", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    src.IndexOf("/Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    old = d;
                    break;
                }
            }

            var uri = new Uri(theme == AppTheme.Dark ? DarkUri : LightUri, UriKind.Absolute);
            var dict = new ResourceDictionary { Source = uri };

            if (old != null)
            {
                // Replacing at the same index keeps the theme's precedence among the other merged
                // dictionaries.
                var idx = merged.IndexOf(old);
                merged.RemoveAt(idx);
                merged.Insert(idx, dict);
            }
            else
            {
                merged.Insert(0, dict);
            }

            // Đồng bộ background window chính
            if (root is Window win)
                win.Background = (System.Windows.Media.Brush)root.TryFindResource("BrushBg");

            // This is saved on every Apply; LoadSaved reads it back and treats anything but
            // "Dark", in any case, as Light.
            QldSettings.UiTheme = theme == AppTheme.Dark ? "Dark" : "Light";
        }

        public static AppTheme LoadSaved()
        {
            var s = QldSettings.UiTheme;
            return string.Equals(s, "Dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light;
        }

        public static void Toggle(FrameworkElement root)
        {
            Apply(root, Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
        }
    }
}
