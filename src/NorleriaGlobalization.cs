using System;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace TaldaZo
{
    public static class NorleriaGlobalization
    {
        public static string GetHelpFilePathFromCurrentUICulture(string baseHelpFileName)
        {
            return GetHelpFilePathFromCultureInfo(System.Threading.Thread.CurrentThread.CurrentUICulture, baseHelpFileName);
        }

        public static string GetHelpFilePathFromCultureInfo(CultureInfo cultureInfo, string baseHelpFileName)
        {
            // Figure out where the dll was loaded from.
            Assembly executeAssembly = Assembly.GetExecutingAssembly();
            // Get the CodeBase, which is the full path to where the dll was loaded.
            string helpFilePath = executeAssembly.CodeBase;
            // Strips the URI scheme to turn the code base into a file path; escaped characters and
            // UNC code bases are left as they are.
            helpFilePath = helpFilePath.Replace("file:///", "");
            // Parse off the file name.
            helpFilePath = Path.GetDirectoryName(helpFilePath);

            // Now we probe for a help file with the explicit culture
            // by looking in a subdirectory named the name of our culture.
            StringBuilder sb = new StringBuilder();
            sb.Append(helpFilePath);
            sb.Append(@"\");
            // First looks in the subfolder for the full culture, for example fr-CA.
            sb.Append(cultureInfo.Name);
            sb.Append(@"\");
            sb.Append(baseHelpFileName);
            if (File.Exists(sb.ToString()))
            {
                return sb.ToString();
            }

            // Now we probe for a help file with a parent culture (i.e. for es-MX
            // we probe for a es folder.
            sb = new StringBuilder();
            sb.Append(helpFilePath);
            sb.Append(@"\");
            // For a neutral culture the parent is the invariant culture, whose name is empty, so
            // this probe looks in the base folder itself.
            sb.Append(cultureInfo.Parent.Name);
            sb.Append(@"\");
            sb.Append(baseHelpFileName);
            if (File.Exists(sb.ToString()))
            {
                return sb.ToString();
            }

            // Finally, we just open the help file in the global directory.
            return Path.Combine(helpFilePath, baseHelpFileName);
        }
    }
}
