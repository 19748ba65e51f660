/*
 * Immutable name and Crystal value kind of one report parameter, as
 * GetNeededParameterNamesFromCrystalReportFileEx returns them.
 */
using CrystalDecisions.Shared;

namespace Elderix.Crystal.Model
{
    public class CrystalParameter
    {
        public CrystalParameter(string name, ParameterValueKind parameterType)
        {
            Name = name;
            ParameterType = parameterType;
        }

        public string Name { get; }
        public ParameterValueKind ParameterType { get; }
    }
}
