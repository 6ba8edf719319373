/*
 * Converts identifiers between underscore-separated and camel-case forms; both directions rewrite
 * letter case through FirstCharUpper or ToLower, so case inside segments is not preserved.
 */
using System.Linq;
using System.Text;

namespace PelveBex.EvveRel.Orm.Dapper
{
    public static class StringUtils
    {
        public static string UnderScoreToCamelCase(string underScoreString, bool isFirstCharUpper = false)
        {
            // Without an underscore the input passes through, only capitalized when requested,
            // e.g. "userName" becomes "Username".
            if (underScoreString.IndexOf('_') < 0)
            {
                return isFirstCharUpper ? FirstCharUpper(underScoreString) : underScoreString;
            }

            var split = underScoreString.Split('_');
            var camelCaseString = new StringBuilder();
            for (var i = 0; i < split.Length; i++)
            {
                // The first segment keeps its case unless isFirstCharUpper is set; "user_ID" gives
                // "userId".
                if (isFirstCharUpper == false && i == 0)
                {
                    camelCaseString.Append(split[i]);
                    continue;
                }

                camelCaseString.Append(FirstCharUpper(split[i]));
            }

            return camelCaseString.ToString();
        }

        public static string CamelCaseToUnderScore(string camelCase)
        {
            // An underscore precedes every uppercase letter after index zero, then everything is
            // lowercased: "UserID" becomes "user_i_d".
            return string.Concat(camelCase.Select((x, i) =>
                i > 0 && char.IsUpper(x)
                    ? "_" + x
                    : x.ToString()
            )).ToLower();
        }

        private static string FirstCharUpper(string splitString)
        {
            return string.Concat(splitString.Select((x, i) => i == 0 ? char.ToUpper(x).ToString() : char.ToLower(x).ToString()));
        }
    }
}
