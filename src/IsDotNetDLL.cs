using System;
using System.Reflection;

namespace TaldaZo
{
    /// <summary>
    /// Tells a .NET assembly from a native library or a file that is no program at all.
    /// </summary>
    internal static class IsDotNetDLL
    {
        public static bool IsDotNetDll(string FileName)
        {
            try
            {
                // Reads only the assembly manifest; anything without one throws.
                AssemblyName.GetAssemblyName(FileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
