/*
 * Several discrete values given together for one report parameter.
 */
using System.Collections.Generic;

namespace Elderix.Crystal.Model
{
    public class CrystalReportMultipleParameter
    {
        public List<object> Values { get; set; } = new List<object>();
    }
}
