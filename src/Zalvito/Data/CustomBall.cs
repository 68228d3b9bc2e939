/*
 * Holds the position, size and drag state of a ball the user can touch. touchRadius is static, so
 * one value is shared by every instance, while radius belongs to each ball.
 */
namespace Zalvito.Data
{
    public class CustomBall
    {
        public float centerX;  //球心坐标x
        public float centerY;  //球心坐标y
        public float distanceFromTouch;   //触摸点与球心的距离
        public bool isCanMove;   //是否可以移动
        public static float touchRadius = Net.Galvonix.UI.DensityUtils.dp2px(16); //可触摸半径
        public float radius = Net.Galvonix.UI.DensityUtils.dp2px(8);   //球的大小
        public float q;
        public float translationX;
        public float topY;

        public CustomBall()
        {
        }
    }
}
