using System;
using ANTWare_II.MessageFiltering;

namespace ANTWare_II.Profiles
{
    //Purpose: holds the message filters of one channel, edited in MsgFilterControl
    public class FilterProfile
    {
        public MultiFilter EnabledFilters = new MultiFilter();
        public MultiFilter InclusiveFilters = new MultiFilter();
        public MultiFilter ExclusiveFilters = new MultiFilter();
        public bool? msgContents = null; //null: show entire message, true: only readable text, false: only message bytes
        public bool IsEnabled = false;

        /// <summary>
        /// A line is shown when the inclusive, exclusive and enabled filters all pass it
        /// </summary>
        public bool filter(String toFilter)
        {
            return InclusiveFilters.filter(toFilter) && ExclusiveFilters.filter(toFilter) && EnabledFilters.filter(toFilter);
        }
    }
}
