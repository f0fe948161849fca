/*
 * Groups a subtype string with financial parameters and bench items as one settable result object.
 */
using crs.Api;

namespace crs.model.MergedResult
{
    public class FinValuesResult
    {
        public string Dn7SubType { get; set; }

        public ParameterOut[] FinParameters { get; set; }

        public BenchItem[] BenchItems { get; set; }
    }
}
