using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing.Printing;

namespace TaldaZo
{
    /// <summary>
    /// General printing instance for the Norleria Report controller.  This uses
    /// standard operating system calls to drive a laser printer.
    /// </summary>
    public class RawPrinterHelper
    {
        // Structure and API declarions:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            /// <summary>
            /// Marshalled as single-byte ANSI strings to match the A entry points declared below.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region Win32InporttedFunctions

        /// <summary>
        /// Opens a handle to the named printer.
        /// </summary>
        /// <param name="szPrinter">The printer name</param>
        /// <param name="hPrinter">The returned printer handle</param>
        /// <param name="pd">Printer defaults, may be zero</param>
        /// <returns>true if success and false if opening the printer failed</returns>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        /// <summary>
        /// This is the destructor for the win32 printer object
        /// </summary>
        /// <param name="hPrinter">printer pointer</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// This method starts the printing document.  Each document could be a not
        /// print document needed for running a printer event.  Generally under each
        /// document there are many pages.
        /// </summary>
        /// <param name="hPrinter">The printer handle pointer</param>
        /// <param name="level">Just leave this a 1</param>
        /// <param name="di">The document object</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);


        /// <summary>
        /// This is a single document termination.  Do this when a document is done.
        /// </summary>
        /// <param name="hPrinter">The printer pointer</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>
        /// Start the printing of a page.  (Not really).  Each document should have multiple
        /// pages, an 80 column Point of Sales printer might not understand pages.  The HP does.
        /// </summary>
        /// <param name="hPrinter">The printer handle, pointer</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// End single page printing
        /// </summary>
        /// <param name="hPrinter">The printer handler, pointer</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// This hand off to win32 the bits to print to the device (printer) context
        /// as determined by the hPrinter handle.  Each buffer should have complete
        /// bit stream of the part that printed to be printed, i.e. EndOfLine(s) etc.
        /// </summary>
        /// <param name="hPrinter">The printer context, pointer</param>
        /// <param name="pBytes">A pointer to the bit stream</param>
        /// <param name="dwCount">The number of bytes to print</param>
        /// <param name="dwWritten">The number of bytes written by the operating system</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        #endregion

        #region functions

        /// <summary>
        /// This is the function that pushes the memory allocated bit stream
        /// to the printer.  It loops over a series of calls to operating system
        /// functions in win32.
        /// </summary>
        /// <param name="szPrinterName">The name of the printer driver to print to</param>
        /// <param name="pBytes">A pointer to the bit steam</param>
        /// <param name="dwCount">The number of bytes to index out of the pointer</param>
        /// <returns></returns>
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            Int32 dwError = 0;
            Int32 dwWritten = 0;
            // Holds the printer handle; it is closed only when OpenPrinter succeeds.
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool success = false; // Assume failure unless you specifically succeed.
            
            di.pDocName = "Text Document";
            // RAW hands the bytes to the printer without passing them through the driver's
            // rendering.
            di.pDataType = "RAW";

            try
            {
                string printerName = null;
                if (szPrinterName != null)
                    printerName = szPrinterName.Normalize();
                // A null printer name is passed through to OpenPrinter as it is.
                if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    // Each End or Close call is made only if its matching Start or Open call
                    // succeeded, so the spooler calls stay properly nested.
                    if (StartDocPrinter(hPrinter, 1, di))
                    {
                        if (StartPagePrinter(hPrinter))
                        {
                            // Success reflects only WritePrinter; a short write, where dwWritten
                            // is less than dwCount, still counts as success.
                            success = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                            EndPagePrinter(hPrinter);
                        }
                        EndDocPrinter(hPrinter);
                    }
                    ClosePrinter(hPrinter);
                }
                // If you did not succeed, GetLastError may give more information
                // about why not.
                if (success == false)
                {
                    // Must be read straight after the failing call, before another interop call
                    // overwrites the error code.
                    dwError = Marshal.GetLastWin32Error();
                }
            }
            catch
            {
            }
            return success;
        }

        /// <summary>
        /// This is a utility function for printing out a text or other type of file name.
        /// </summary>
        /// <param name="szPrinterName">The name of the printer to print to</param>
        /// <param name="szFileName">The file name of the file to print</param>
        /// <returns></returns>
        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // Open the file.
            FileStream fs = new FileStream(szFileName, FileMode.Open);
            // Create a BinaryReader on the file.
            BinaryReader br = new BinaryReader(fs);
            Byte[] bytes;
            bool success = false;
            // Unmanaged pointer.
            IntPtr pUnmanagedBytes = new IntPtr(0);
            int nLength;
            try
            {
                // Convert.ToInt32 throws for files of 2 GB or more.
                bytes = new Byte[fs.Length];
                nLength = Convert.ToInt32(fs.Length);
                // Read contents of the file into the array.
                bytes = br.ReadBytes(nLength);
            }
            finally
            {
                // Closing the reader also closes the file stream, also when the read throws.
                br.Close();
            }
            // Allocate
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the bits.
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer.
            success = RawPrinterHelper.SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(pUnmanagedBytes);
            return success;
        }

        /// <summary>
        /// This is a utility function for printing a string to a printer driver.
        /// this was HP spefic.
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="szString"></param>
        /// <returns></returns>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            IntPtr pBytes;
            Int32 dwCount;
            // How many bytes the string takes as ANSI text, more than its characters where the
            // code page has multibyte characters.
            dwCount = Encoding.Default.GetByteCount(szString);
            // Assume that the printer is expecting ANSI text, and then convert
            // the string to ANSI text.
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);
            // A null name falls back to the system's default printer.
            if (szPrinterName == null)
            {
                PrinterSettings settings = new PrinterSettings();
                szPrinterName = settings.PrinterName;
            }
            // Send the converted ANSI string to the printer.
            bool success = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            Marshal.FreeCoTaskMem(pBytes);
            return success;
        }
        #endregion

    }
}
