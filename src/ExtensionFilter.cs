/*
 * Turns a filter string into wildcard patterns: QlikViewPrepareFilter.SplitValues splits it into
 * entries, GetKeyValueFromFilter splits each entry into a key and a value, and the key picks the
 * field to set. Both classes start every field at "*", so an empty string, or one with only
 * unknown keys, yields a filter whose IsEmpty is true.
 */
using System.Linq;

namespace QopsModule
{
    /// <summary>
    /// Wildcard filter naming extensions, tags, data connections or custom properties by Name;
    /// "*" (the default) means all.
    /// </summary>
    public class ExtensionFilter
    {
        public bool IsEmpty
        {
            get
            {
                // An explicit Name of "*" counts as empty too, the same as no Name entry at all.
                return Name == "*";
            }
        }
        public string Name { get; set; }

        public static ExtensionFilter FromString(string x)
        {
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            var filter = new ExtensionFilter() { Name = "*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                // Keys match case-insensitively, and an entry with no key sets Name. Other keys
                // are skipped, and when two entries set Name the last one wins.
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
        public override string ToString()
        {
            return $"Name={Name}";
        }
    }

    /// <summary>
    /// Wildcard filter by Id and Name; "*" (the default of both) means all.
    /// </summary>
    public class QlikSensePrepareExtensionFilter
    {
        public string Id { get; set; }

        public bool IsEmpty
        {
            get
            {
                // Empty only when both fields are "*", so a filter that sets just Id, or just
                // Name, is not empty.
                return Name == "*" && Id == "*";
            }
        }
        public string Name { get; set; }

        public static QlikSensePrepareExtensionFilter FromString(string x)
        {
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            var filter = new QlikSensePrepareExtensionFilter() { Name = "*", Id = "*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                switch (tag?.ToLower())
                {
                    case null:
                    case "name":
                        filter.Name = filterValue;
                        continue;
                    case "id":
                        filter.Id = filterValue;
                        continue;
                }
            }
            return filter;
        }
        public override string ToString()
        {
            return $"Name={Name},Id={Id}";
        }
    }
}
