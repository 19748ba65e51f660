/*
 * Start and end values; SetParameters turns them into one range value.
 */
namespace Elderix.Crystal.Model
{
    public class CrystalReportRangeParameter
    {
        public object StartValue { get; set; }
        public object EndValue { get; set; }
    }
}
