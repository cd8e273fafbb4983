/*
 * A XAML markup extension that turns an image name written in markup into a DPI-aware PNG, loaded
 * through DpiAwareImageTools whenever the value is requested.
 */
using QuareFen.Wpf;
using System;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace QuareFen.AppCenter
{
    public class DpiAwareImageSource : MarkupExtension
    {
        readonly string imageName;
        public DpiAwareImageSource(string imageSource)
        {
            // Null or empty names are rejected here, so ProvideValue always has a name.
            if (string.IsNullOrEmpty(imageSource))
            {
                throw new ArgumentException(imageSource);
            }

            this.imageName = imageSource;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return DpiAwareImageTools.LoadImage(this.imageName, "png");
        }
    }
}
