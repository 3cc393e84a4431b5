/*
 * Stateless helpers for rounding money to cents, converting Excel serial dates and Unix seconds,
 * building URL query strings and finding an unused file path; none depends on another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Tortador.Toolbox.Logic
{
    public class Util
    {
        public static double RoundCurrency(double value)
        {
            // Midpoints round away from zero, so 0.125 gives 0.13 and -0.125 gives -0.13, where
            // Math.Round's default to-even rounding would give 0.12.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        public static DateTime ConvertToDateTime(double serialDate)
        {
            return DateTime.FromOADate(serialDate);
        }

        public static double GetUnixTimestamp(DateTime dateTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Floor drops partial seconds, so 1.9 s after the epoch gives 1 and 0.5 s before it
            // gives -1; local or unspecified times are first converted as local time.
            return Math.Floor((dateTime.ToUniversalTime() - epoch).TotalSeconds);
        }

        public static string EncodeQueryString(Dictionary<string, object> parameters)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                // a list repeats its key, as "filters[]" needs
                IList values = parameter.Value as IList ?? new object[] { parameter.Value };
                foreach (object value in values)
                {
                    // Invariant culture writes 1.5 as "1.5" in any locale, and a null value turns
                    // into an empty string, giving "key=".
                    string valueString = Convert.ToString(value, CultureInfo.InvariantCulture);
                    parts.Add(Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(valueString));
                }
            }
            return string.Join("&", parts);
        }

        public static string GetUniqueFilePath(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath);
            string name = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            string uniqueFilePath = filePath;
            for (int index = 1; File.Exists(uniqueFilePath); index++)
            {
                // The counter always goes on the original name, so the tries run a.txt, a_1.txt,
                // a_2.txt rather than stacking suffixes.
                uniqueFilePath = Path.Combine(directory, name + "_" + index + extension);
            }
            return uniqueFilePath;
        }
    }
}
