/*
 * Parses comma-separated key=value text into an app filter of Name, Id, Owner and Stream, sorts
 * lists of such filters by one field, and renders a filter back as text. FromString splits the
 * text with QlikViewPrepareFilter.SplitValues and reads each part with GetKeyValueFromFilter, so
 * those helpers decide what counts as a separator and a key. Every field starts as "*", which
 * IsEmpty and IsOnlyId read as unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QopsModule.Helpers;

namespace QopsModule
{
    public class AppFilter
    {
        public string Id { get; set; }

        /// <summary>
        /// True only while all four fields still hold "*"; an unknown key sets them to "", which
        /// makes this false.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return Name == "*" && Id == "*" && Owner == "*"&& Stream=="*";
            }
        }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Stream { get; set; }

        public static AppFilter FromString(string x)
        {
            // (Name = *, Id = 1234)
            //Name = Sales, Stream = Sales
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            // Fields not named in the text keep "*"; a repeated key is overwritten, so the last
            // one wins.
            var filter = new AppFilter() { Name = "*", Id= "*", Owner="*", Stream="*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                switch (tag?.ToLower())
                {
                    case "name":
                        filter.Name = filterValue;
                        continue;
                    // A part with no "=" comes back with a null key, so a bare value such as
                    // "1234" is read as the Id.
                    case null:
                    case "id":
                        if (filterValue.Contains("sense/app/"))//URL is sent
                        {
                            // 10 is the length of "sense/app/", so
                            // ".../sense/app/abc-123/sheet/xyz" becomes "abc-123/sheet/xyz", and
                            // the cut at the next "/" leaves "abc-123".
                            filterValue = filterValue.Substring(filterValue.IndexOf("sense/app/") + 10);
                            //If something else is after...i. e. /sheet/blabla
                            if (filterValue.Contains("/"))
                            {
                                filterValue = filterValue.Substring(0, filterValue.IndexOf("/"));
                                filter.Id = filterValue;
                            }
                            else // if only url is sent
                            {
                                filter.Id = filterValue;
                            }
                        }
                        else if (!String.IsNullOrEmpty(filterValue)) //Just id string
                        {
                            filter.Id = filterValue;
                        }
                        else
                        {
                            // An empty value leaves Id at "*" rather than "", so an empty filter
                            // string still gives an empty filter.
                            continue;
                        }
                        continue;
                    case "owner":
                        filter.Owner = filterValue;
                        continue;
                    case "stream":
                        filter.Stream = filterValue;
                        continue;
                    // Space is stored in Stream too; ToStringSaas prints that field under the
                    // Space label.
                    case "space":
                        filter.Stream = filterValue;
                        continue;
                    default:
                        // An unknown key clears all four fields, but the loop goes on, so a known
                        // key after it still sets its field.
                        filter.Name = "";
                        filter.Id = "";
                        filter.Stream = "";
                        filter.Owner = "";
                        break;
                }
            }
            return filter;
        }

        public static IEnumerable<AppFilter> Sort(IEnumerable<AppFilter> list, string sortValue, Logger logger)
        {
            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }
            // Sort text is field=direction, compared case-insensitively, e.g. "name=desc"; null or
            // empty text, or text that doesn't split into exactly two parts, orders by Name
            // ascending.
            var sort = sortValue.Split('=');
            if (sort.Length == 2)
            {
                if (sort[0].ToLower() == "id")
                {
                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Id).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Id).ToList();
                    }
                }
                else if (sort[0].ToLower() == "name")
                {
                    if (sort[1].ToLower() == "asc")
                    {

                        list = list.OrderBy(o => o.Name).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {

                        list = list.OrderByDescending(o => o.Name).ToList();
                    }
                }
                else if (sort[0].ToLower() == "stream")
                {
                    if (sort[1].ToLower() == "asc")
                    {

                        list = list.OrderBy(o => o.Stream).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {

                        list = list.OrderByDescending(o => o.Stream).ToList();
                    }
                }
                else if (sort[0].ToLower() == "owner")
                {
                    if (sort[1].ToLower() == "asc")
                    {

                        list = list.OrderBy(o => o.Owner).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {

                        list = list.OrderByDescending(o => o.Owner).ToList();
                    }
                }
                else
                {
                    // An unknown field only logs, and the input sequence comes back unchanged, as
                    // it also does for a known field whose direction is neither asc nor desc.
                    logger.LogError("Check field for sorting. Available fields: Name, Id");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }
            return list;
        }

        public bool IsOnlyId()
        {
            // True only when Id was given and the other three are still "*"; a field cleared to ""
            // by an unknown key makes this false.
            if(Name == "*" && Owner == "*" && Stream == "*" && Id != "*")
            {
                return true;
            }
            return false;
        }
        public override string ToString()
        {
            return $"Name={Name},Id={Id},Owner={Owner},Stream={Stream}";
        }

        public string ToStringSaas()
        {
            return $"Name={Name},Id={Id},Owner={Owner},Space={Stream}";
        }
    }

}
