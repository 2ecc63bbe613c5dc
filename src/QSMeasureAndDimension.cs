/*
 * Holds an expression with its label, id and optional sort criteria; a null label or id becomes an
 * empty string, while Expression is stored as given.
 */
using System.Collections.Generic;

namespace QopsModule
{
    public class QSMeasureAndDimension
    {
        public QSMeasureAndDimension(string expression, string label, string id)
        {
            Expression = expression;
            Label = label ?? string.Empty;
            Id = id ?? string.Empty;
            
        }
        public string Expression { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// The constructor never sets this, so it stays null until assigned.
        /// </summary>
        public List<Qlik.Engine.SortCriteria> SortCriteria { get; set; }
    }
}
