/*
 * Checks FilterProfile used as a predicate: a line shows only if it contains an inclusive term,
 * has no exclusive term, and is not a repeat of the last line shown.
 */
using System.Linq;
using ANTWare_II.MessageFiltering;
using ANTWare_II.Profiles;
using Xunit;

public class FilterTests
{
    [Fact]
    public void filterProfile_showsLinesThatPassRepeatsInclusiveAndExclusiveFilters()
    {
        FilterProfile filters = new FilterProfile();
        filters.EnabledFilters.filterCollection.Add(new FilterOutRepeats());
        filters.InclusiveFilters.filterCollection.Add(new InclusiveFilter("Rx"));
        filters.ExclusiveFilters.filterCollection.Add(new ExclusiveFilter("TX"));

        string[] lines =
        {
            "Rx BROADCAST: 01",
            "Rx BROADCAST: 01",     // repeat
            "Event: TX_0x03",       // excluded, and not included
            "Rx BROADCAST: 02",
            "Rx TX echo",           // excluded
            "Response to OPEN",     // not included
            "Rx BROADCAST: 02",     // repeat of the last line shown
            "Rx BROADCAST: 01",
        };

        // The second entry repeats the first, and entries five and six fail other filters, so
        // entry seven still repeats entry four, the last one shown; the final entry differs from
        // that and shows again.
        Assert.Equal(new[] { "Rx BROADCAST: 01", "Rx BROADCAST: 02", "Rx BROADCAST: 01" }, lines.Where(filters.filter));
    }
}
