// Stands in for the engine SDK: the data pages a field's selected values are read through.
using System.Collections.Generic;

namespace Qlik.Engine
{
    /// <summary>
    /// A page request.
    /// </summary>
    public class NxPage
    {
        /// <summary>
        /// How many rows to read.
        /// </summary>
        public int Height { get; set; }
    }

    /// <summary>
    /// One cell: text and number (NaN when not numeric).
    /// </summary>
    public class NxCell
    {
        /// <summary>
        /// The number.
        /// </summary>
        public double Num { get; set; } = double.NaN;

        /// <summary>
        /// The text.
        /// </summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// One row of cells.
    /// </summary>
    public class NxCellRows : List<NxCell>
    {
    }

    /// <summary>
    /// A page of rows.
    /// </summary>
    public class NxDataPage
    {
        /// <summary>
        /// The rows.
        /// </summary>
        public IEnumerable<NxCellRows> Matrix { get; set; }
    }
}

namespace Qlik.Engine.Extensions
{
    /// <summary>
    /// Helpers on data pages.
    /// </summary>
    public static class DataPageExtensions
    {
        /// <summary>
        /// Whether the cell holds a number.
        /// </summary>
        public static bool IsNumeric(this NxCell source)
        {
            return !double.IsNaN(source.Num);
        }
    }
}
