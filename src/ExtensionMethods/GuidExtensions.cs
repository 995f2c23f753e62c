/*
 * Shortens a Guid string to its first and last characters joined by "..", e.g. a count of 4 gives
 * "1a2b..9f0e".
 */
using System;

namespace Resto.Front.Api.SplitPayPlugin.ExtensionMethods
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var stringId = orderId.ToString();
            // The 36-character string halves to 18, so a count of 18 or more, or one that is not
            // positive, returns it whole.
            if (showCharsCount >= stringId.Length / 2 || showCharsCount <= 0)
            {
                return stringId;
            }

            var firstPart = stringId.Substring(0, showCharsCount);
            var lastPart = stringId.Substring(stringId.Length - showCharsCount, showCharsCount);
            return $"{firstPart}..{lastPart}";
        }
    }
}
