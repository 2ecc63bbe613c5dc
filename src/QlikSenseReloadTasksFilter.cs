/*
 * Parses key=value filter text for reload tasks into Name, Id and AppId, each defaulting to "*"; a
 * bare value with no key is taken as the Id.
 */
using System;
using System.Linq;

namespace QopsModule
{
    public class QlikSenseReloadTasksFilter
    {
        public string Id { get; set; }

        public bool IsEmpty
        {
            get
            {
                // AppId is not checked, so a filter that sets only AppId still counts as empty.
                return Name == "*" && Id == "*";
            }
        }
        public string Name { get; set; }
        public string AppId { get; set; }
        public static QlikSenseReloadTasksFilter FromString(string x)
        {
            // (Name = *, Id = 1234)
            //Name = Sales, Id = Sales
            string[] v = QlikViewPrepareFilter.SplitValues(x).ToArray();
            // An empty filter string yields one keyless empty part, so Id becomes "" and IsEmpty
            // turns false.
            var filter = new QlikSenseReloadTasksFilter() { Name = "*", Id = "*", AppId = "*" };
            foreach (string f in v)
            {
                (string tag, string filterValue) = QlikViewPrepareFilter.GetKeyValueFromFilter(f);

                switch (tag?.ToLower())
                {
                    case "name":
                        filter.Name = filterValue;
                        continue;
                    case null:
                    case "id":
                        filter.Id = filterValue;
                        continue;
                    case "appid":
                        filter.AppId = filterValue;
                        continue;
                    default:
                        // An unknown key clears Name and Id but leaves AppId as it was.
                        filter.Name = "";
                        filter.Id = "";
                        break;
                }
            }
            return filter;
        }
        public override string ToString()
        {
            return $"Name={Name},Id={Id},AppId={AppId}";
        }
    }
}
