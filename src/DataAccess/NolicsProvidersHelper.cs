using System.Text.RegularExpressions;

namespace Telerik.DataAccess
{
    /// <summary>
    /// Helpers shared by the providers that build SQL text.
    /// </summary>
    public static class NolicsProvidersHelper
    {
        /// <summary>
        /// A single quote that stands between two characters that are not quotes.
        /// </summary>
        public static readonly Regex singleQuotesRegex = new Regex("(?<=[^'])'(?=[^'])");

        /// <summary>
        /// Doubles a quote matched by <see cref="singleQuotesRegex"/>, so it stands in an SQL string literal.
        /// </summary>
        public static string ReplaceSingleQuotes(Match match)
        {
            return "''";
        }
    }
}
