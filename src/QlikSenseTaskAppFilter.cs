/*
 * Parses key=value text into a task app filter of Name, Id and Stream, each starting as "*"; a
 * keyless value is taken as the Id.
 */
using System;
using System.Linq;

namespace QopsModule
{
    public class QlikSenseTaskAppFilter
    {
        public string Id { get; set; }

        public bool IsEmpty
        {
            get
            {
                return Name == "*" && Id == "*" && Stream == "*";
            }
        }
        public string Name { get; set; }
        public string Stream { get; set; }

        public static QlikSenseTaskAppFilter FromString(string x)
        {
            // (Name = *, Id = 1234)
            //Name = Sales, Stream = Sales
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            // An empty input gives one keyless empty part, which sets Id to "" and makes IsEmpty
            // false.
            var filter = new QlikSenseTaskAppFilter() { Name = "*", Id = "*", Stream = "*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                switch (tag?.ToLower())
                {
                    case "name":
                        filter.Name = filterValue;
                        // break leaves only the switch, so the loop still reads the next part,
                        // just as continue does in the other filters.
                        break;
                    case null:
                    case "id":
                        filter.Id = filterValue;
                        break;
                    case "stream":
                        filter.Stream = filterValue;
                        break;
                    default:
                        // An unknown key clears all three fields, but later known keys still set
                        // theirs.
                        filter.Name = "";
                        filter.Id = "";
                        filter.Stream = "";
                        break;
                }
            }
            return filter;
        }
        public override string ToString()
        {
            return $"Name={Name},Id={Id},Stream={Stream}";
        }
    }

}
