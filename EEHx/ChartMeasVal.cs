/*
 * Plain data holder pairing a value with a relative time in seconds.
 */
namespace EEHx
{
    public class ChartMeasVal
    {
        public double RelativeSeconds { get; set; }
        public double Value { get; set; }
    }
}
