/*
 * Holds one equaliser band: id, frequency, gain and q. The one-argument constructor gives
 * frequency 0, gain 0 and q 1. Copy takes frequency, gain and q from another node while keeping
 * this node's id.
 */
namespace Zalvito.Data
{
    public class Node
    {
        public int id;
        public int freq;
        public float gain;
        public float q;

        public Node(int id, int freq, float gain, float q)
        {
            this.id = id;
            this.freq = freq;
            this.gain = gain;
            this.q = q;
        }

        public Node(int id)
        {
            this.id = id;
            this.freq = 0;
            this.gain = 0;
            this.q = 1;
        }

        //拷贝对象（各个信息一模一样
        public void Copy(Node node)
        {
            this.freq = node.freq;
            this.gain = node.gain;
            this.q = node.q;
        }
    }
}
