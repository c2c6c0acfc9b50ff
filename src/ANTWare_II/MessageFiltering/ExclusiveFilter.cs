/*
 * Passes a message line only when it does not contain the filter text, so any match hides the
 * line.
 */
using System;

namespace ANTWare_II.MessageFiltering
{
    public class ExclusiveFilter : FilterBase
    {
        public ExclusiveFilter(String filteringString) : base(filteringString)
        {
        }

        public override bool filter(String toFilter)
        {
            return !toFilter.Contains(filteringString); //filter out messages containing the filter text
        }
    }
}
