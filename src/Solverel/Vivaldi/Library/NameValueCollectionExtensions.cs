/*
 * Adds chainable helpers that build a NameValueCollection pair by pair and render it as a URL
 * query string.
 */
using System;
using System.Collections.Specialized;
using System.Linq;

namespace Solverel.Vivaldi.Library
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// Returns the same collection so calls chain; adding an existing name keeps its earlier
        /// values.
        /// </summary>
        public static NameValueCollection WithPair(this NameValueCollection collection, String name, String value)
        {
            collection.Add(name, value);
            return collection;
        }

        /// <summary>
        /// name=value pairs joined with '&amp;', escaped, without the leading '?'.
        /// </summary>
        public static String ToQueryString(this NameValueCollection collection)
        {
            // Every value under a key gives its own pair, so name a with values 1 and 2 yields
            // a=1&a=2.
            return String.Join("&", from name in collection.AllKeys
                                    from value in collection.GetValues(name)
                                    select Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
        }
    }
}
