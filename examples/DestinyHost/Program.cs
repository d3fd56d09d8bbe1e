/*
 * Reads standard input one line at a time and splits each line into a function name and its
 * arguments. Call hands them to the UnmanagedClientAccess function of that name, and Join turns
 * the result into one output line. A blank line is skipped. An unknown name gives a message line
 * and the loop goes on. A FormatException from short.Parse is not caught, so it ends Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DestinyCommunicator;

namespace DestinyHost
{
    /// <summary>
    /// Does the script host's part: each line of standard input is a function of
    /// UnmanagedClientAccess and its input arguments separated by spaces ("" for an empty one,
    /// missing trailing ones empty). Prints the return value and the out values on one line.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A word is either a quoted stretch, which may be empty or hold spaces, or a run
                // of non-space characters. For example, spInitializeEx "" SN1 ENU gives the words
                // spInitializeEx, an empty string, SN1 and ENU. Trim also strips quotes from the
                // ends of an unquoted word.
                var words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>()
                    .Select(m => m.Value.Trim('"')).ToList();
                if (words.Count == 0)
                    continue;
                // The three empty strings make sure a[0] to a[2] always exist. For example,
                // "spSaveAddress x" gives the arguments x, "", "", "". Words past the third are
                // kept but never read.
                var args = words.Skip(1).Concat(Enumerable.Repeat("", 3)).ToArray();
                Console.WriteLine(Call(words[0], args));
            }
        }

        static string Call(string function, string[] a)
        {
            switch (function)
            {
                case "spInitialize":
                {
                    // The name and version start empty and are read back after the call. The
                    // parameters and the description are fresh each time and are not printed.
                    string uri = a[0], serial = a[1], name = "", version = "", lang = a[2];
                    var parameters = new SpectroParams();
                    var description = new SpecDescr();
                    int result = UnmanagedClientAccess.spInitialize(ref uri, ref serial, ref name, ref version, ref lang, ref parameters, ref description);
                    return Join(result, uri, serial, name, version);
                }
                case "spInitializeEx":
                {
                    string uri, serial, name, version;
                    int result = UnmanagedClientAccess.spInitializeEx(a[0], out uri, a[1], out serial, out name, out version, a[2]);
                    return Join(result, uri, serial, name, version);
                }
                case "spDeleteURI":
                    UnmanagedClientAccess.spDeleteURI();
                    return "done";
                case "spSaveAddress":
                    return Join(UnmanagedClientAccess.spSaveAddress(a[0]));
                case "spMeasure":
                {
                    // The buffer has room for 256 values, but only the first 31 are printed after
                    // the bool, one per wavelength.
                    var remission = new float[256];
                    bool result = UnmanagedClientAccess.spMeasure(remission);
                    return Join(new object[] { result }.Concat(remission.Take(31).Cast<object>()).ToArray());
                }
                case "spCalibrateBlack":
                    return Join(UnmanagedClientAccess.spCalibrateBlack());
                case "spCalibrateWhite":
                    return Join(UnmanagedClientAccess.spCalibrateWhite());
                case "spIsCalibrated":
                    return Join(UnmanagedClientAccess.spIsCalibrated());
                case "spIsConnected":
                    return Join(UnmanagedClientAccess.spIsConnected());
                case "spSetUVFilter":
                    return Join(UnmanagedClientAccess.spSetUVFilter(short.Parse(a[0])));
                case "spGetUVFilter":
                    return Join(UnmanagedClientAccess.spGetUVFilter());
                case "spSetSpecular":
                    // The character code of the first character is passed on, so "I" becomes 73.
                    // An empty argument becomes 0.
                    return Join(UnmanagedClientAccess.spSetSpecular(a[0].Length > 0 ? (byte)a[0][0] : (byte)0));
                case "DSTY_Select":
                    return Join(UnmanagedClientAccess.DSTY_Select(a[0]));
                case "CreateLchImages":
                    UnmanagedClientAccess.CreateLchImages(a[0], a[1], a[2]);
                    return "done";
                default:
                    return "unknown function " + function;
            }
        }

        static string Join(params object[] values)
        {
            // InvariantCulture makes floats always print with a '.' decimal point, whatever the
            // machine's locale.
            return string.Join(" ", values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
