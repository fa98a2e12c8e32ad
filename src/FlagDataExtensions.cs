/*
 * Filters flag assets by continent and finds one flag by its country code.
 */
using System.Linq;
using System.Collections.Generic;

public static class FlagDataExtensions
{

    public static IEnumerable<FlagData> OfContinent (this IEnumerable<FlagData> items, FlagData.Continent continent)
    {
        return items.Where(f => f.FlagContinent == continent);
    }

    public static FlagData Get (this IEnumerable<FlagData> items, string countryCode)
    {
        // The argument is upper-cased and then compared exactly with each Code, so stored codes
        // must be upper case to match. A null countryCode throws, and no match returns null.
        FlagData image = items.FirstOrDefault(fd => fd.Code.Equals(countryCode.ToUpper()));

        return image;
    }

}
