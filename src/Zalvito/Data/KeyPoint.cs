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

        /// <summary>
        /// Returns a new point at this + factor * other; points are immutable, so every operation
        /// allocates a new one.
        /// </summary>
        public KeyPoint Plus(float factor, KeyPoint ePointF)
        {
            return new KeyPoint(x + factor * ePointF.x, y + factor * ePointF.y);
        }

        public KeyPoint Plus(KeyPoint ePointF)
        {
            return Plus(1, ePointF);
        }

        /// <summary>
        /// Returns a new point at this - factor * other.
        /// </summary>
        public KeyPoint Minus(float factor, KeyPoint ePointF)
        {
            return new KeyPoint(x - factor * ePointF.x, y - factor * ePointF.y);
        }

        public KeyPoint Minus(KeyPoint ePointF)
        {
            return Minus(1, ePointF);
        }

        public KeyPoint ScaleBy(float factor)
        {
            return new KeyPoint(factor * x, factor * y);
        }
    }
}
