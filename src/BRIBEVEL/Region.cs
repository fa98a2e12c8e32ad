/*
 * Resolves each region setting lazily from the current culture or local time zone on its first
 * read and caches it in its field; a setter overrides the cached value, and assigning null makes
 * the next read resolve it again.
 */
using System;
using System.Globalization;

namespace BRIBEVEL
{
    /// <summary>
    /// The device's region settings: country code (Id), language code (Locale) and UTC offset
    /// ("+hh:mm"). Read from the machine's culture and time zone unless set.
    /// </summary>
    public static class Region
    {
        private static string _id;
        private static string _locale;
        private static string _timeZone;

        public static string Id
        {
            get
            {
                if (_id == null)
                {
                    // Falls back to US when the culture name has no hyphen (a neutral or invariant
                    // culture) or RegionInfo rejects it with an ArgumentException; "fr-CA" gives
                    // "CA".
                    _id = "US";
                    string name = CultureInfo.CurrentCulture.Name;
                    if (name.Contains("-"))
                    {
                        try
                        {
                            _id = new RegionInfo(name).TwoLetterISORegionName;
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }
                return _id;
            }
            set { _id = value; }
        }

        public static string Locale
        {
            get
            {
                if (_locale == null)
                {
                    string language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                    // The invariant culture reports "iv".
                    _locale = language == "iv" ? "en" : language;
                }
                return _locale;
            }
            set { _locale = value; }
        }

        public static string TimeZone
        {
            get
            {
                if (_timeZone == null)
                {
                    TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                    // The custom TimeSpan format drops the sign, so it is added in front: an
                    // offset of -5 hours gives "-05:00". The offset is taken once, at the first
                    // read, and is then kept.
                    _timeZone = (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
                }
                return _timeZone;
            }
            set { _timeZone = value; }
        }
    }
}
