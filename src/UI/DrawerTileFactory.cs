/*
 * Builds the checkbox tiles that list drawer definitions, each with an icon, a label and a group
 * line. The icons are loaded once, when the class is first used, from one sprite sheet stored as a
 * pack resource in this assembly. The sheet is cut into a 4-column by 3-row grid and keyed by
 * IconIds in order. Create looks up the icon by the definition Id, lays out the texts and returns
 * a styled CheckBox whose Tag holds the Id.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QLDAutoCADPlugin.Configuration;

namespace QLDAutoCADPlugin.UI
{
    internal static class DrawerTileFactory
    {
        /// <summary>
        /// Order matters: entry i takes column i % 4 and row i / 4, so index 6 comes from column 2,
        /// row 1. The 12 entries fill the 4×3 grid.
        /// </summary>
        private static readonly string[] IconIds =
        {
            "COT_KM", "COT_H", "BIENBAO", "HOLAN",
            "COC_TIEU", "MATDUONG", "DODOC", "CONG",
            "RANH", "KE", "DAUNOI", "DIAPHAN"
        };

        private static readonly Dictionary<string, ImageSource> Icons = LoadIcons();

        private static Dictionary<string, ImageSource> LoadIcons()
        {
            BitmapImage sheet = new BitmapImage();
            sheet.BeginInit();
            sheet.UriSource = new System.Uri(
                "pack://application:,,,/" + typeof(DrawerTileFactory).Assembly.GetName().Name +
                ";component/Assets/drawer-icons-v1.png");
            // OnLoad reads the whole image during EndInit. Freeze makes the sheet and each crop
            // read-only, so they can be shared by every tile.
            sheet.CacheOption = BitmapCacheOption.OnLoad;
            sheet.EndInit();
            sheet.Freeze();
            Dictionary<string, ImageSource> icons = new Dictionary<string, ImageSource>();
            for (int i = 0; i < IconIds.Length; i++)
            {
                int col = i % 4, row = i / 4;
                // Each cell edge is computed from the full size, so the cells tile with no gap
                // even when the size does not divide evenly; for a sheet 1030 wide the column
                // edges are 0, 257, 515, 772 and 1030.
                int x = sheet.PixelWidth * col / 4, y = sheet.PixelHeight * row / 3;
                var crop = new CroppedBitmap(sheet,
                    new Int32Rect(x, y,
                        sheet.PixelWidth * (col + 1) / 4 - x,
                        sheet.PixelHeight * (row + 1) / 3 - y));
                crop.Freeze();
                icons[IconIds[i]] = crop;
            }

            return icons;
        }

        public static CheckBox Create(DrawerDefinition def, string group, FrameworkElement resources)
        {
            Grid content = new Grid { Margin = new Thickness(0, 0, 16, 0) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // An Id without an icon leaves the 44-pixel column empty, and the texts still sit in
            // column 1.
            if (Icons.TryGetValue(def.Id, out ImageSource iconSource))
            {
                Image icon = new Image
                {
                    Source = iconSource,
                    Width = 40,
                    Height = 40,
                    Stretch = Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                content.Children.Add(icon);
            }

            StackPanel text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            TextBlock title = new TextBlock
            {
                Text = def.Label,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            };
            // A resource reference, unlike a one-time lookup, follows later changes to the
            // BrushText resource.
            title.SetResourceReference(TextBlock.ForegroundProperty, "BrushText");
            text.Children.Add(title);
            TextBlock subtitle = new TextBlock
            {
                Text = group,
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0)
            };
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, "BrushMuted");
            text.Children.Add(subtitle);
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            return new CheckBox
            {
                Content = content,
                Tag = def.Id,
                ToolTip = $"{group} · {def.Label}",
                Style = (Style)resources.FindResource("DrawerTileCheckBox")
            };
        }
    }
}
