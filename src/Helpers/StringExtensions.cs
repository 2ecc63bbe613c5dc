/*
 * Small string helpers for joining paths, rewriting thumbnail URLs between the Qlik Sense and SaaS
 * forms, wildcard and regex matching, and turning slashes into underscores.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Text.RegularExpressions;

namespace QopsModule.Helpers
{
    public static class StringExtensions
    {
        public static string Cd(this string value, string path)
        {
            return Path.Combine(value, path);
        }

        public static string ChangeThumbnail(this string value, QopsMode mode)
        {
            if (mode == QopsMode.QlikSense)
            {
                // Example: "/api/v1/apps/_self/media/files/logo.png" becomes
                // "/appcontent/_self/logo.png". SaaS mode does the reverse, and any other mode
                // returns the value unchanged.
                return value.Replace("/api/v1/apps/_self/media/files/", "/appcontent/_self/");
            }
            if (mode == QopsMode.QlikSaaS)
            {
                return value.Replace("/appcontent/_self/", "/api/v1/apps/_self/media/files/");
            }
            return value;
        }

        /// <summary>
        /// The wildcard pattern has to cover the whole value, and it ignores case by default.
        /// </summary>
        public static bool IsMatch(this string value, string pattern, WildcardOptions options = WildcardOptions.IgnoreCase)
        {
            WildcardPattern wildcard = new WildcardPattern(pattern, options);
            return wildcard.IsMatch(value);
        }

        public static bool IsRegexMatch(this string value, string pattern)
        {
            return new Regex(pattern).IsMatch(value);
        }
        public static string ReplaceSlash(this string value)
        {
            // Doubled separators are replaced first, so each pair becomes a single underscore.
            // Example: a\\b//c (two backslashes) becomes "a_b_c".
            return value.Replace("\\\\", "_").Replace("\\", "_").Replace("//", "_").Replace("/", "_");
        }
    }
}
