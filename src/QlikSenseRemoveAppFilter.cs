/*
 * Holds two single-field filters used for removal, one keyed by app Id and one by extension Name.
 * Each FromString parses key=value text with the QlikViewPrepareFilter helpers, takes a keyless
 * value as its one field and ignores every other key, and each Sort orders a list of filters by
 * that field. Both fields start as "", which is what IsEmpty tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QopsModule.Helpers;

namespace QopsModule
{
    public class QlikSenseRemoveAppFilter
    {
        public string Id { get; set; }

        public bool IsEmpty
        {
            get
            {
                return Id == "";
            }
        }

        public static QlikSenseRemoveAppFilter FromString(string x)
        {
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            // With no id part the Id stays "", so IsEmpty reports true; repeated id parts leave
            // the last value.
            var filter = new QlikSenseRemoveAppFilter() { Id = "" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                // There is no default case: keys other than id are skipped instead of clearing the
                // field, as the other filters do.
                switch (tag?.ToLower())
                {
                    case null:
                    case "id":
                        filter.Id = filterValue;
                        continue;
                }
            }
            return filter;
        }

        public static IEnumerable<QlikSenseRemoveAppFilter> Sort(IEnumerable<QlikSenseRemoveAppFilter> list, string sortValue, Logger logger)
        {
            // No sort text, or text that isn't one field=direction pair, orders by Id ascending.
            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Id).ToList();
            }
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
                else
                {
                    // A field other than id only logs an error and returns the list unsorted; so
                    // does an id sort whose direction is neither asc nor desc.
                    logger.LogError("Check field for sorting. Available field: Id");
                }
            }
            else
            {
                return list.OrderBy(o => o.Id).ToList();
            }
            return list;
        }
        public override string ToString()
        {
            return $"Id={Id}";
        }
    }

    public class QlikSenseRemoveExtensionFilter
    {
        public bool IsEmpty
        {
            get
            {
                // Empty only when no name part or keyless value was found, since Name starts as
                // "".
                return Name == "";
            }
        }
        public string Name { get; set; }

        public static QlikSenseRemoveExtensionFilter FromString(string x)
        {
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            var filter = new QlikSenseRemoveExtensionFilter() { Name = "" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                // A keyless value such as "myext" is taken as the Name; other keys are ignored.
                switch (tag?.ToLower())
                {
                    case null:
                    case "name":
                        filter.Name = filterValue;
                        continue;
                }
            }
            return filter;
        }

        public static IEnumerable<QlikSenseRemoveExtensionFilter> Sort(IEnumerable<QlikSenseRemoveExtensionFilter> list, string sortValue, Logger logger)
        {
            // Defaults and fallbacks match the Id sort above, with Name as the only accepted
            // field.
            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }
            var sort = sortValue.Split('=');
            if (sort.Length == 2)
            {
                if (sort[0].ToLower() == "name")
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
                else
                {
                    logger.LogError("Check field for sorting. Available field: Name");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }
            return list;
        }
        public override string ToString()
        {
            return $"Name={Name}";
        }
    }
}
