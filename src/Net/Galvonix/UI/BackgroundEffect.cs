/*
 * Shared routing effect that holds corner, stroke and color settings, which the Android effect
 * reads once when attached; its id matches that export.
 */
using ZalleNor;
using Xamarin.Forms;

namespace Net.Galvonix.UI
{
    public class BackgroundEffect : RoutingEffect
    {
        public int CornerRadius { set; get; }

        public Color BgColor { set; get; }

        public Color FocusBgColor { set; get; }

        public Color StrokeColor { set; get; }

        public int StrokeWidth { set; get; }

        public BackgroundEffect() : base("ZalleNor.BackgroundEffect")
        {
        }
    }
}
