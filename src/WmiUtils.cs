/*
 * Answers two hardware questions. FindPort runs a WMI query over Plug and Play entities of one
 * device class and reads a port number from the name of the first one whose device ID contains the
 * given text. IsKeyboardDevicePresent counts present keyboard-class devices through SetupAPI
 * calls, and Is_Embedded_OS returns the opposite of that answer.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace TaldaZo
{
    /// <summary>
    /// Summary description for WmiUtils.
    /// </summary>
    public class WmiUtils
    {
        /// <summary>
        /// Declares the native SetupAPI entry points, flags and class GUIDs that
        /// IsKeyboardDevicePresent calls through P/Invoke.
        /// </summary>
        private class Win32
        {
            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs")]
            public static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid,
                        IntPtr Enumerator,
                        IntPtr hWndParent,
                            int Flags);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo")]
            public static extern bool SetupDiEnumDeviceInfo(
                        IntPtr DeviceInfoSet,
                        int Supplies,
                        ref SP_DEVINFO_DATA DeviceInfoData
            );

            [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
            public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

            /// <summary>
            /// Tells SetupDiGetClassDevs to return only devices that are present now, not every
            /// device that was ever installed.
            /// </summary>
            public const int DIGCF_PRESENT = 0x00000002;

            public static Guid GUID_DEVCLASS_MOUSE = new Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
            public static Guid GUID_DEVCLASS_KEYBOARD = new Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");

            /// <summary>
            /// The field order must match the native layout, and cbSize must hold Marshal.SizeOf of
            /// this struct before enumeration starts.
            /// </summary>
            public struct SP_DEVINFO_DATA
            {
                public Int32 cbSize;
                public Guid ClassGuid;
                public Int32 DevInst;
                public IntPtr Reserved;
            } 
        }

        /// <summary>
        /// FindPort method.
        /// </summary>
        /// <param name="VidPid">String containing the VID and PID of the device to locate.</param>
        /// <returns>Integer containing the COM port number.</returns>
        public static int FindPort(string VidPid)
        {
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();

            // The class GUID is wrapped in double quotes so WQL reads it, braces included, as a
            // string literal.
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ClassGuid LIKE " +
                "\"{4D36E978-E325-11CE-BFC1-08002BE10318}\"");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            ManagementObjectCollection moc = searcher.Get();
            // Stays -1 when no entity matches or when the matching name cannot be parsed.
            int iPort = -1;
            foreach (ManagementObject mo in moc)
            {
                string sDeviceID = mo.GetPropertyValue("PNPDeviceID") as string;
                // This is a plain substring test, so any device ID that contains VidPid matches,
                // and the first match with a nonempty Name ends the loop.
                if (!string.IsNullOrEmpty(sDeviceID) && sDeviceID.Contains(VidPid))
                {
                    string sName = mo.GetPropertyValue("Name") as string;
                    if (!string.IsNullOrEmpty(sName))
                    {
                        // The number is taken from the last parenthesised text after its first
                        // three characters. For "Device (COM7)", index1 = 7 and index2 = 12, so
                        // Substring(11, 1) gives "7".
                        int index1 = sName.LastIndexOf('(');
                        int index2 = sName.LastIndexOf(')');
                        try
                        {
                            iPort = Convert.ToInt32(sName.Substring(index1 + 4, index2 - index1 - 4));
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            moc.Dispose();
            searcher.Dispose();
            return iPort;
        }

        public static bool IsKeyboardDevicePresent()
        {
            int iDeviceIndex = 0;

            // Get Device Information Set for all keyboard devices
            IntPtr deviceInfoSet = Win32.SetupDiGetClassDevs(
                ref Win32.GUID_DEVCLASS_KEYBOARD,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32.DIGCF_PRESENT);

            // Go through all devices in the Device Information Set
            Win32.SP_DEVINFO_DATA deviceInfoData = new Win32.SP_DEVINFO_DATA();
            deviceInfoData.cbSize = Marshal.SizeOf(typeof(Win32.SP_DEVINFO_DATA));

            // The call returns false at the first index past the last device, so iDeviceIndex ends
            // up equal to the device count.
            while (Win32.SetupDiEnumDeviceInfo(
                deviceInfoSet,
                iDeviceIndex,
                ref deviceInfoData))
            {
                iDeviceIndex++;
            }

            // The device information set is a native handle and has to be freed here.
            Win32.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            if (iDeviceIndex == 0)
                return false;   // No keyboard connected

            return true;
        }

        /// <summary>
        /// True on a touch panel, the embedded machine that has no physical keyboard.
        /// </summary>
        public static bool Is_Embedded_OS()
        {
            return !IsKeyboardDevicePresent();
        }
    }
}
