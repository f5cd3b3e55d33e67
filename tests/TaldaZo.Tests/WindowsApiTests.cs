/*
 * Drives the helpers that work with the desktop and devices: AutoClosingMessageBox, the keyboard
 * check in WmiUtils, the on-screen keyboard in DisplayUtils, and RawPrinterHelper. Input devices
 * are described in a file written into a temp folder of the test's own, named by
 * TALDAZO_INPUT_DEVICES. The spool folder comes from TALDAZO_SPOOL_DIR, so each test sets up the
 * state it needs before calling in. The keyboard tests watch for a process named osk and poll
 * through WaitFor. Dispose kills any osk left running and clears the device variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TaldaZo.Tests
{
    /// <summary>
    /// The jobs that call Windows APIs, run on the stand-ins in stubs/ (test.sh puts them on
    /// LD_LIBRARY_PATH and PATH, and opens an Xvfb display).
    /// </summary>
    public class WindowsApiTests : IDisposable
    {
        /// <summary>
        /// A keyboard entry written as blocks of the Linux input device list, each block ending in
        /// a blank line.
        /// </summary>
        private const string Keyboard = "I: Bus=0011 Vendor=0001 Product=0001 Version=ab41\nN: Name=\"AT Translated Set 2 keyboard\"\n" +
            "H: Handlers=sysrq kbd event0 leds\nB: EV=120013\n\n";
        /// <summary>
        /// The power button also lists the kbd handler, so the check must not count every kbd
        /// device as a keyboard.
        /// </summary>
        private const string PowerButton = "I: Bus=0019 Vendor=0000 Product=0001 Version=0000\nN: Name=\"Power Button\"\n" +
            "H: Handlers=kbd event1\nB: EV=3\n\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder for the
        /// device file and the spool.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "taldazo-" + Guid.NewGuid());

        public WindowsApiTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        /// <summary>
        /// Runs after each test, so an osk left by a failed assertion, or this test's device file,
        /// cannot affect the next test.
        /// </summary>
        public void Dispose()
        {
            foreach (Process p in Process.GetProcessesByName("osk")) p.Kill();
            Environment.SetEnvironmentVariable("TALDAZO_INPUT_DEVICES", null);
        }

        /// <summary>
        /// Writes the device text and points TALDAZO_INPUT_DEVICES at it; later calls overwrite the
        /// same file.
        /// </summary>
        private void SetInputDevices(string devices)
        {
            string path = Path.Combine(m_Folder, "devices");
            File.WriteAllText(path, devices);
            Environment.SetEnvironmentVariable("TALDAZO_INPUT_DEVICES", path);
        }

        private static bool OskRuns()
        {
            return Process.GetProcessesByName("osk").Length > 0;
        }

        /// <summary>
        /// Polls every 20 ms for up to 5 seconds, because osk starts and stops asynchronously.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(20))
                if (condition()) return true;
            return false;
        }

        /// <summary>
        /// Invokes a protected On... method by reflection, which raises the control's event without
        /// a real focus change or user input.
        /// </summary>
        private static void Raise(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        [Fact]
        public void MessageBoxClosesItselfAfterTheTimeout()
        {
            // Tries both overloads. Each box gets a background thread because Show blocks until
            // the box closes.
            foreach (bool withButtons in new[] { false, true })
            {
                var watch = Stopwatch.StartNew();
                var box = new Thread(() =>
                {
                    if (withButtons)
                        AutoClosingMessageBox.Show("Closes by itself", "TaldaZo buttons", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, 1500);
                    else
                        AutoClosingMessageBox.Show("Closes by itself", "TaldaZo plain", 1500);
                }) { IsBackground = true };
                box.Start();
                Assert.True(box.Join(20000), "the box stayed open");
                // At least 1.4 seconds must pass, so the box did stay open for about its 1500 ms
                // before closing itself.
                Assert.InRange(watch.ElapsedMilliseconds, 1400, 20000);
            }
        }

        /// <summary>
        /// The power button alone counts as no keyboard and as an embedded system; adding a real
        /// keyboard reverses both answers.
        /// </summary>
        [Fact]
        public void KeyboardLookupCountsOnlyRealKeyboards()
        {
            SetInputDevices(PowerButton + Keyboard);
            Assert.True(WmiUtils.IsKeyboardDevicePresent());
            Assert.False(WmiUtils.Is_Embedded_OS());

            SetInputDevices(PowerButton);
            Assert.False(WmiUtils.IsKeyboardDevicePresent());
            Assert.True(WmiUtils.Is_Embedded_OS());
        }

        /// <summary>
        /// Without a keyboard, showing twice leaves exactly one osk and closing stops it. With a
        /// keyboard, showing does nothing, and closing leaves alone an osk the test started itself.
        /// </summary>
        [Fact]
        public void OnScreenKeyboardRunsOnlyWithoutAKeyboard()
        {
            SetInputDevices(PowerButton);
            DisplayUtils.DisplayOnScreenKeyboard();
            Assert.True(WaitFor(OskRuns));
            DisplayUtils.DisplayOnScreenKeyboard();
            Assert.True(WaitFor(() => Process.GetProcessesByName("osk").Length == 1));
            DisplayUtils.CloseOnScreenKeyboard();
            Assert.True(WaitFor(() => !OskRuns()));

            SetInputDevices(Keyboard);
            DisplayUtils.DisplayOnScreenKeyboard();
            // A fixed wait is used here, because nothing should start and so there is nothing to
            // poll for.
            Thread.Sleep(300);
            Assert.False(OskRuns());
            Process.Start("osk");
            Assert.True(WaitFor(OskRuns));
            DisplayUtils.CloseOnScreenKeyboard();
            Thread.Sleep(300);
            Assert.True(OskRuns());
        }

        /// <summary>
        /// Text boxes nested in a panel, a group box, a split container panel and an unselected tab
        /// page, plus a DataGridView cell edit, must each start osk on entry and stop it on
        /// leaving.
        /// </summary>
        [Fact]
        public void TextFieldsOfAFormBringUpTheKeyboardUntilDisconnected()
        {
            SetInputDevices(PowerButton);
            var onForm = new TextBox();
            var inPanel = new TextBox();
            var inGroup = new TextBox();
            var inSplit = new TextBox();
            var onPage = new TextBox();
            var panel = new Panel();
            panel.Controls.Add(inPanel);
            var group = new GroupBox();
            group.Controls.Add(inGroup);
            var split = new SplitContainer();
            split.Panel2.Controls.Add(inSplit);
            var tabs = new TabControl();
            tabs.TabPages.Add(new TabPage());
            tabs.TabPages.Add(new TabPage());
            tabs.TabPages[1].Controls.Add(onPage);
            var grid = new DataGridView();
            grid.Columns.Add("Value", "Value");
            grid.Rows.Add("1");
            var form = new Form();
            form.Controls.AddRange(new Control[] { onForm, panel, group, split, tabs, grid });

            DisplayUtils.ConnectOnScreenKeyboardToAllTextBoxes(form);
            foreach (TextBox box in new[] { onForm, inPanel, inGroup, inSplit, onPage })
            {
                Raise(box, "OnEnter", EventArgs.Empty);
                Assert.True(WaitFor(OskRuns));
                Raise(box, "OnLeave", EventArgs.Empty);
                Assert.True(WaitFor(() => !OskRuns()));
            }
            Raise(grid, "OnCellBeginEdit", new DataGridViewCellCancelEventArgs(0, 0));
            Assert.True(WaitFor(OskRuns));
            Raise(grid, "OnCellEndEdit", new DataGridViewCellEventArgs(0, 0));
            Assert.True(WaitFor(() => !OskRuns()));

            // After disconnecting, entering a box no longer starts osk.
            DisplayUtils.DisconnectOnScreenKeyboardToAllTextBoxes(form);
            Raise(inPanel, "OnEnter", EventArgs.Empty);
            Thread.Sleep(300);
            Assert.False(OskRuns());
        }

        /// <summary>
        /// Connecting while a keyboard is present hooks up nothing, even if the keyboard is gone by
        /// the time a box is entered. Connecting again without a keyboard does hook up the boxes in
        /// both containers.
        /// </summary>
        [Fact]
        public void UserControlsAndTabPagesConnectOnlyWithoutAKeyboard()
        {
            var onUserControl = new TextBox();
            var user = new UserControl();
            user.Controls.Add(onUserControl);
            var onTabPage = new TextBox();
            var page = new TabPage();
            page.Controls.Add(onTabPage);

            SetInputDevices(Keyboard);
            DisplayUtils.ConnectOnScreenKeyboardToAllTextBoxes(user);
            DisplayUtils.ConnectOnScreenKeyboardToAllTextBoxes(page);
            SetInputDevices(PowerButton);
            Raise(onUserControl, "OnEnter", EventArgs.Empty);
            Raise(onTabPage, "OnEnter", EventArgs.Empty);
            Thread.Sleep(300);
            Assert.False(OskRuns());

            DisplayUtils.ConnectOnScreenKeyboardToAllTextBoxes(user);
            DisplayUtils.ConnectOnScreenKeyboardToAllTextBoxes(page);
            foreach (TextBox box in new[] { onUserControl, onTabPage })
            {
                Raise(box, "OnEnter", EventArgs.Empty);
                Assert.True(WaitFor(OskRuns));
                Raise(box, "OnLeave", EventArgs.Empty);
                Assert.True(WaitFor(() => !OskRuns()));
            }
            DisplayUtils.DisconnectOnScreenKeyboardToAllTextBoxes(user);
            DisplayUtils.DisconnectOnScreenKeyboardToAllTextBoxes(page);
        }

        /// <summary>
        /// Sends two strings and one file to a printer whose spool is a folder of the same name
        /// under TALDAZO_SPOOL_DIR. It expects one document per job, with the bytes unchanged.
        /// </summary>
        [Fact]
        public void RawPrintingPutsTheExactBytesInTheSpool()
        {
            Environment.SetEnvironmentVariable("TALDAZO_SPOOL_DIR", m_Folder);
            string printer = Path.Combine(m_Folder, "Label printer");
            Directory.CreateDirectory(printer);
            string file = Path.Combine(m_Folder, "label.bin");
            // Includes a zero byte and 0xFF, so the byte-for-byte check below catches any change
            // made by treating the file as text.
            var bytes = new byte[] { 0x1B, 0x40, 0x00, 0xFF, 0x0A };
            File.WriteAllBytes(file, bytes);

            Assert.True(RawPrinterHelper.SendStringToPrinter("Label printer", "^XA^FDHello^FS^XZ\r\n"));
            Assert.True(RawPrinterHelper.SendStringToPrinter("Label printer", "Grüße"));
            Assert.True(RawPrinterHelper.SendFileToPrinter("Label printer", file));

            var documents = Directory.GetFiles(printer);
            Assert.Equal(3, documents.Length);
            Assert.Contains(documents, d => File.ReadAllText(d, Encoding.ASCII) == "^XA^FDHello^FS^XZ\r\n");
            // A string with non-ASCII letters is expected in the Encoding.Default bytes, byte for
            // byte.
            Assert.Contains(documents, d => File.ReadAllBytes(d).SequenceEqual(Encoding.Default.GetBytes("Grüße")));
            Assert.Contains(documents, d => File.ReadAllBytes(d).SequenceEqual(bytes));
        }

        /// <summary>
        /// With no folder for the printer, every send returns false and nothing is written under
        /// the spool folder.
        /// </summary>
        [Fact]
        public void RawPrintingToAnUnknownPrinterFails()
        {
            Environment.SetEnvironmentVariable("TALDAZO_SPOOL_DIR", m_Folder);
            // SendBytesToPrinter takes unmanaged memory and a byte count, so the text is copied
            // out (4 bytes for "lost") and freed in the finally block.
            IntPtr data = Marshal.StringToCoTaskMemAnsi("lost");
            try
            {
                Assert.False(RawPrinterHelper.SendBytesToPrinter("No such printer", data, 4));
                Assert.False(RawPrinterHelper.SendStringToPrinter("No such printer", "lost"));
            }
            finally
            {
                Marshal.FreeCoTaskMem(data);
            }
            Assert.Empty(Directory.GetFileSystemEntries(m_Folder));
        }
    }
}
