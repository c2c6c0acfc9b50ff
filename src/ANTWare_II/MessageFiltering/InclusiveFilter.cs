/*
 * Passes a message line only when it contains the filter text anywhere, matched case-sensitively
 * by String.Contains.
 */
using System;

namespace ANTWare_II.MessageFiltering
{
    public class InclusiveFilter : FilterBase
    {
        public InclusiveFilter(String filteringString) : base(filteringString)
        {
        }

        public override bool filter(String toFilter)
        {
            return toFilter.Contains(filteringString); //pass only messages containing the filter text
        }
    }
}
