/*
 * Two plain data holders, each with two public double fields.
 */
namespace TaldaZo
{
    public class XYPairObject
    {
        public double XValue;
        public double YValue;
    }
    public class XXPairObject
    {
        public double XValue1;
        public double XValue2;
    }
}
