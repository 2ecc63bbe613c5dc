/*
 * Holds one field value, converts it to the engine's FieldValue, and orders values by their text
 * alone.
 */
using System;
using Qlik.Engine;

namespace QopsModule
{
    public class QOpsFieldValue : IComparable<QOpsFieldValue>
    {
        public bool IsNumeric { get; set; }
        public double Number { get; set; }
        public string Text { get; set; }

        public FieldValue ToFieldValue()
        {
            return new FieldValue {IsNumeric = IsNumeric, Number = Number, Text = Text};
        }

        /// <summary>
        /// Number and IsNumeric play no part: two values with null or empty text compare equal
        /// whatever their numbers, and a null other sorts before this.
        /// </summary>
        public int CompareTo(QOpsFieldValue other)
        {
            if (other == null)
            {
                return 1;
            }

            // Is Text and other.Text
            if (!string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(other.Text))
            {
                // Ordinal, so case counts: "B" (code 66) sorts before "a" (code 97).
                return String.Compare(Text, other.Text, StringComparison.Ordinal);
            }

            // no Text and other.Text
            if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(other.Text))
            {
                return -1;
            }

            // Text and no other.Text
            if (!string.IsNullOrEmpty(Text) && string.IsNullOrEmpty(other.Text))
            {
                return 1;
            }

            // no Text and no other.Text
            return 0;
        }
    }
}
