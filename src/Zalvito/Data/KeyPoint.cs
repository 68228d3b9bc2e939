/*
 * An immutable 2D point used as a vector by the Bézier path code; each operation returns a new
 * KeyPoint and leaves both operands unchanged. Plus and Minus with a factor compute this ± factor
 * × other, so (1,2).Plus(2,(3,4)) gives (7,10).
 */
namespace Zalvito.Data
{
    // 工具类 记录手指坐标
    public class KeyPoint
    {

        private readonly float x, y;

        public KeyPoint(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float GetX()
        {
            return x;
        }

        public float GetY()
        {
            return y;
        }

        public KeyPoint Plus(float factor, KeyPoint other)
        {
            return new KeyPoint(x + factor * other.x, y + factor * other.y);
        }

        public KeyPoint Plus(KeyPoint other)
        {
            return Plus(1, other);
        }

        public KeyPoint Minus(float factor, KeyPoint other)
        {
            return new KeyPoint(x - factor * other.x, y - factor * other.y);
        }

        public KeyPoint Minus(KeyPoint other)
        {
            return Minus(1, other);
        }

        public KeyPoint ScaleBy(float factor)
        {
            return new KeyPoint(factor * x, factor * y);
        }
    }
}
