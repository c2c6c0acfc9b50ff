/*
 * Holds an abstract string filter with a display label, and a composite that passes a string only
 * when every filter in its list passes it.
 */
using System.Collections.Generic;

namespace ANTWare_II.MessageFiltering
{
    public abstract class FilterBase
    {
        public abstract bool filter(string toFilter);
        public string filteringString;

        public FilterBase(string filteringString)
        {
            this.filteringString = filteringString;
        }

        /// <summary>
        /// List boxes show filters through this label.
        /// </summary>
        public override string ToString()
        {
            return this.filteringString;
        }
    }

    public class MultiFilter : FilterBase
    {
        public List<FilterBase> filterCollection = new List<FilterBase>();

        public MultiFilter() : base("Multi-Filter") { }

        /// <summary>
        /// Stops at the first filter that rejects the string; an empty collection accepts every
        /// string.
        /// </summary>
        public override bool filter(string toFilter)
        {
            foreach (FilterBase filt in this.filterCollection)
            {
                if (filt.filter(toFilter) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
