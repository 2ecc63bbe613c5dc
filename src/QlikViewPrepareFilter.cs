using System.Collections.Generic;
using System.Linq;

namespace QopsModule
{
    /// <summary>
    /// Filter for document preparation; only the Name key is read.
    /// </summary>
    public class QlikViewPrepareFilter
    {
        public bool IsEmpty
        {
            get
            {
                return Name == "*";
            }
        }
        public string Name { get; set; }
        //An example: -filter Name=SALES*
        public static QlikViewPrepareFilter FromString(string x)
        {
            string[] v = SplitValues(x).ToArray();
            var filter = new QlikViewPrepareFilter() { Name = "*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = GetKeyValueFromFilter(f);

                // Unlike the other filters, the key match here is case sensitive, so "name=x" is
                // ignored and Name stays "*"; so does an empty keyless value, as in AppFilter.
                switch (tag)
                {
                    case "Name":
                    case null when filterValue != "":
                        filter.Name = filterValue;
                        break;
                }
            }
            return filter;
        }

        /// <summary>
        /// The search starts at index 1, so a leading "=" never counts as the separator, nor does
        /// one after a backslash; a part without "=" returns a null key and the whole text as value.
        /// </summary>
        public static (string key, string value) GetKeyValueFromFilter(string value)
        {
            for (int i = 1; i < value.Length; i++)
            {
                if (value[i] == '=' && value[i - 1] != '\\')
                {
                    return (value.Substring(0, i), value.Substring(i + 1));
                }
            }
            return (null, value);
        }

        /// <summary>
        /// Splits on commas that follow an "="; a comma before any "=" stays inside the value, and
        /// an odd run of backslashes stops the comma right after it from splitting.
        /// </summary>
        public static IEnumerable<string> SplitValues(string filter)
        {
            List<string> values = new List<string>();
            bool escChars = false;
            bool hasEqual = false;
            int startIndex = 0;
            for (int i = 0; i < filter.Length; i++)
            {
                if (filter[i] == '\\')
                {
                    escChars = !escChars;
                    continue;
                }
                if (filter[i] == '=')
                {
                    hasEqual = true;
                    escChars = false;
                    continue;
                }
                if (filter[i] == ',' && !escChars)
                {
                    if (!hasEqual)
                        continue;

                    values.Add(filter.Substring(startIndex, i - startIndex));

                    startIndex = i + 1;
                    escChars = hasEqual = false;
                }
                escChars = false;
            }
            // Text without any "=", or ending while an escape is open, is returned whole as one
            // value.
            if (!hasEqual || escChars)
            {
                return new string[] { filter };
            }

            values.Add(filter.Substring(startIndex));
            return values;
        }

        public override string ToString()
        {
            return $"Name={Name}";
        }
    }

}
