// Stand-in for CarouselView.FormsPlugin.Android's renderer entry point. The plugin's Init only
// keeps the linker from dropping the assembly; the host draws the control itself.
namespace CarouselView.FormsPlugin.Android
{
    public class CarouselViewRenderer
    {
        public static void Init()
        {
        }
    }
}
