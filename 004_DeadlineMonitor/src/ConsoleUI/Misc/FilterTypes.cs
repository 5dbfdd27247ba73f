using System;
using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.Misc
{
    /// <summary>
    /// Compares a column's text with the user's text, ignoring case.
    /// </summary>
    public class StringFilterType : IFilterType
    {
        /// <summary>
        /// Each entry's position is the operation number Match receives. Keep this list and the
        /// switch in the same order.
        /// </summary>
        public List<string> Operations { get; } = new List<string> { "contains", "does not contain", "equals", "starts with" };

        public bool Match(string data, int operation, string userValue)
        {
            StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
            switch (operation)
            {
                case 0: return data.Contains(userValue, ignoreCase);
                case 1: return !data.Contains(userValue, ignoreCase);
                case 2: return data.Equals(userValue, ignoreCase);
                case 3: return data.StartsWith(userValue, ignoreCase);
                // An operation number outside the list matches nothing.
                default: return false;
            }
        }
    }

    /// <summary>
    /// Compares a column's whole number with the user's; text that is not a number matches nothing.
    /// </summary>
    public class IntFilterType : IFilterType
    {
        public List<string> Operations { get; } = new List<string> { "=", "!=", "<", "<=", ">", ">=" };

        public bool Match(string data, int operation, string userValue)
        {
            // Both values must parse as int. Text that is not a number, or lies outside the int
            // range, matches nothing on either side.
            if (!int.TryParse(data, out int value) || !int.TryParse(userValue, out int wanted))
            {
                return false;
            }
            switch (operation)
            {
                case 0: return value == wanted;
                case 1: return value != wanted;
                case 2: return value < wanted;
                case 3: return value <= wanted;
                case 4: return value > wanted;
                case 5: return value >= wanted;
                default: return false;
            }
        }
    }
}
