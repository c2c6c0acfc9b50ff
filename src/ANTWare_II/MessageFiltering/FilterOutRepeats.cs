/*
 * Passes a message only when it differs from the one just before it. The first message always
 * passes, because lastMessage starts null and Equals(null) is false.
 */
using System;

namespace ANTWare_II.MessageFiltering
{
    public class FilterOutRepeats : FilterBase
    {

        public String lastMessage;

        public FilterOutRepeats() : base("Filter Out Repeats")
        {
        }

        /// <summary>
        /// Returns true to keep the message. Only kept messages update lastMessage.
        /// </summary>
        public override bool filter(String toFilter)
        {
            if (!toFilter.Equals(lastMessage)) //filter out anything that matches last message
            {
                lastMessage = toFilter;
                return true;
            }
            else
                return false;
        }
    }
}
