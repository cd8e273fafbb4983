using System;
using System.Windows.Media.Imaging;
using QuareFen.Wpf.Utils;

namespace QuareFen.Wpf
{
    public static class DpiAwareImageTools
    {
        /// <summary>
        /// Loads Images/name.scale-N.extension from the application's resources, N being 100,
        /// 125, 150 or 200 by the DPI band of the screen.
        /// </summary>
        public static BitmapImage LoadImage(string imageName, string extension)
        {
            var dpi = UIHelper.GetCurrentDPI();
            var scale = dpi <= UIHelper.SmallUpperTreshold ? 100
                : dpi <= UIHelper.MediumUpperTreshold ? 125
                : dpi <= UIHelper.LargeUpperTreshold ? 150
                : 200;
            return new BitmapImage(new Uri($"pack://application:,,,/Images/{imageName}.scale-{scale}.{extension}"));
        }
    }
}
