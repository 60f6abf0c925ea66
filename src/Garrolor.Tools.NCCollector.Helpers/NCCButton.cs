/*
 * A Button subclass that adds an Image property stored in a registered dependency property, so
 * styles and bindings can set it, and that looks up its own default style keyed by its type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garrolor.Tools.NCCollector.Helpers {
    public class NCCButton : Button {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(NCCButton));

        static NCCButton() { DefaultStyleKeyProperty.OverrideMetadata(typeof(NCCButton), new FrameworkPropertyMetadata(typeof(NCCButton))); }

        public ImageSource Image {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
