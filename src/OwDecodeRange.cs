/*
 * Pairs minimum and maximum temperature fields; the constructor assigns both without checking
 * their order.
 */
namespace OWLIFT
{
    public struct OwDecodeRange
    {
        public int minTemp;
        public int maxTemp;

        public OwDecodeRange(int minTemp, int maxTemp)
        {
            this.minTemp = minTemp;
            this.maxTemp = maxTemp;
        }
    }
}
