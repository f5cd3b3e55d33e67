namespace TaldaZo
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public static class DisplayUtils
    {
        /// <summary>
        /// Set while DisplayOnScreenKeyboard runs so a nested call made during it returns at once
        /// instead of restarting the keyboard; these flags are not thread-safe, and the close flag
        /// is not reset if its call throws.
        /// </summary>
        private static bool bWithinDisplayOSK = false;
        private static bool bWithinCloseOSK = false;

        private const int MAX_DEV_LEN = 1000;
        private const int DIGCF_ALLCLASSES = 0x00000004;
        private const int DIGCF_PRESENT = 0x00000002;
        private const int SPDRP_DEVICEDESC = (0x00000000);
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Passed to SetupDiEnumDeviceInfo by reference as a class; field order and sizes must stay
        /// as shown, since cbSize is set to the size of this layout (28 bytes in a 32-bit process, 32
        /// in a 64-bit one, where the reserved pointer-sized field takes 8 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SP_DEVINFO_DATA
        {
            public int cbSize;
            public System.Guid classGuid;
            public Int32 devInst;
            public IntPtr reserved;
        };

        /// <summary>
        /// The SetupDiClassGuidsFromName function retrieves the class GUIDs associated with the specified class name.
        /// This function searches the current list of installed classes.
        /// </summary>
        /// <param name="ClassName">Pointer to a null-terminated string that specifies the name of the device setup class
        ///  for which to retrieve GUID information.The class name we are using is Keyboard or COM</param>
        /// <param name="ClassGuidList">Pointer to a caller-allocated GUID buffer that receives the list of class GUIDs
        ///  associated with ClassName.All class GUIDs for all installed device setup classes can be obtained
        ///  by specifying the empty value for ClassName and supplying the required buffer size.</param>
        /// <param name="ClassGuidListSize">Pointer to a caller-allocated GUID buffer that receives the list of class
        /// GUIDs associated with ClassName.If ClassName is the empty value, ClassGuidList receives the list of GUIDs for
        /// all installed device setup classes. </param>
        /// <param name="RequiredSize">Pointer to a variable that receives the number of GUIDs retrieved.</param>
        /// <returns>true for Success otherwise flase for Errors</returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiClassGuidsFromName(String ClassName, ref Guid ClassGuidArray1stItem,
            uint ClassGuidArraySize, out uint RequiredSize);

        /// <summary>
        ///  The SetupDiGetClassDevs function returns a handle to a device information set that contains requested
        ///  device information elements for a local computer.
        /// </summary>
        /// <param name="gClass">Pointer to the GUID for a device setup class or a device interface class.</param>
        /// <param name="iEnumerator">Pointer to a NULL-terminated string that specifies an identifier supplied by the PnP
        /// manager.enumerator can be a bus name, device instance identifier.The conditions that trigger the use of
        /// this parameter.</param>
        /// <param name="hParent">Optional, handle of the top-level window to be used for a user interface
        /// that is associated with installing a device instance in the device information set.</param>
        /// <param name="nFlags">Variable that specifies control options that filter the device information elements
        /// that are added to the device information set</param>
        /// <returns>Handle to the device information set that contains requested device information elements for a
        /// local computer</returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
    ref Guid gClass, uint iEnumerator, IntPtr hParent, uint nFlags);

        /// <summary>
        ///The SetupDiGetClassDevs function returns a handle to a device information set that contains requested device information elements for a local computer.
        /// </summary>
        /// <param name="gClass">Pointer to the GUID for a device setup class or a device interface class.</param>
        /// <param name="iEnumerator">A NULL-terminated string that supplies the name of a PnP enumerator or
        /// a PnP device instance identifier.The conditions that trigger the use of this parameter are :</param>
        /// <param name="hParent">Optional, handle of the top-level window to be used for a user interface
        /// that is associated with installing a device instance in the device information set.</param>
        /// <param name="nFlags">Variable that specifies control options that filter the device information elements that
        ///  are added to the device information set.</param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            ref Guid gClass, String iEnumerator, IntPtr hParent, uint nFlags);

        /// <summary>
        /// TheThe SetupDiEnumDeviceInfo function returns a SP_DEVINFO_DATA structure that specifies a device information element in a device information set
        /// </summary>
        /// <param name="lpInfoSet">Handle to the device information set for which to return an SP_DEVINFO_DATA structure that represents a device information element.</param>
        /// <param name="dwIndex">Zero-based index of the device information element to retrieve.</param>
        /// <param name="devInfoData">Pointer to a caller-allocated buffer that contains, on successful return, a completed SP_DEVINFO_DATA structure in its cbSize member.</param>
        /// <returns>true for success and false for Error.</returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr lpInfoSet,
            uint dwIndex,
            [In, Out] SP_DEVINFO_DATA devInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiDestroyDeviceInfoList(
           IntPtr lpInfoSet);

        /// <summary>
        /// This is used to set a minimal width (range) between the left and the right, when the two are close (less than 1e-10) let's enforce a bigger range
        /// </summary>
        /// <param name="left">left minimum</param>
        /// <param name="right">right maximum</param>
        public static void SetMinimalWidth(ref double left, ref double right)
        {
            // True when left and right differ by less than 1e-10, in either order.
            if (left - 1e-10 < right && left + 1e-10 > right)
            {
                // e.g. left = -3.2, right = -3.2, this would not allow set the graphics, so let's increase 1% the range
                left -= Math.Abs(left) / 100;
                // With left = right = 5, this gives left = 4.95 and right = 5.05; with left =
                // right = -3.2, it gives -3.232 and -3.168, so left stays below right.
                right += Math.Abs(right) / 100;  // e.g. left = -3.232, right = -3.168
            }
            // Still too narrow after scaling, as with left = right = 0; fall back to a fixed unit
            // range centred on zero.
            if (left - 1e-10 < right && left + 1e-10 > right)
            {
                // the left and right may be close to zero so increasing 1% of them would result in the same 
                left = -0.5;
                right = 0.5;
            }
        }
        /// <summary>
        /// This is used to get a relative distance from a screen point (pixels) to a graph point in the same distance
        /// Given the space in pixels and its equivalent space in the measure unit and a distance in pixels translate it
        /// to the equivalent distance in the measure unit
        /// </summary>
        /// <param name="numPixels">distance in pixels</param>
        /// <param name="heightInPixels">heigth of the distance space in pixels</param>
        /// <param name="heightInValueUnits">heigth of the distance space in measure units</param>
        /// <returns></returns>
        public static double GetUnitValueFromPixels(int numPixels, int heightInPixels, double heightInValueUnits)
        {
            // A linear scale: 50 pixels in a 200-pixel space worth 10 units gives 2.5 units. A
            // heightInPixels of zero yields infinity or NaN, not an exception.
            return (heightInValueUnits / heightInPixels) * numPixels;
        }
        public static void DisplayOnScreenKeyboard()
        {
            // Only embedded builds manage the keyboard; on other systems this call does nothing.
            if (TaldaZo.WmiUtils.Is_Embedded_OS() == true)
            {
                if (bWithinDisplayOSK == true)
                {
                    return;
                }
                bWithinDisplayOSK = true;
                Process[] aOsk = Process.GetProcessesByName("osk");

                if ((aOsk != null) && (aOsk.Length > 0))
                {
                    // Closes any running keyboard before starting a new one, so that only one copy
                    // is shown; only the first match found is closed.
                    aOsk[0].CloseMainWindow();
                }
                foreach (Process p in aOsk) p.Dispose();

                ProcessStartInfo StartInfo = new ProcessStartInfo("osk");
                StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                try
                {
                    // The keyboard is started by process name, so "osk" must be found on the search
                    // path.
                    Process.Start(StartInfo)?.Dispose();
                }
                finally
                {
                    // Also reset when Process.Start throws, so later calls are not all blocked.
                    bWithinDisplayOSK = false;
                }
            }
        }
        public static void CloseOnScreenKeyboard()
        {
            if (TaldaZo.WmiUtils.Is_Embedded_OS() == true)
            {
                if (bWithinCloseOSK == true)
                {
                    return;
                }
                bWithinCloseOSK = true;
                Process[] aOsk = Process.GetProcessesByName("osk");

                if ((aOsk != null) && (aOsk.Length > 0))
                {
                    // CloseMainWindow asks the window to close and does not wait, so the process
                    // may still exist when this returns.
                    aOsk[0].CloseMainWindow();
                }
                foreach (Process p in aOsk) p.Dispose();
                // Not reset if the lookup throws, which would leave every later close call
                // returning at once.
                bWithinCloseOSK = false;
            }
        }

        #region
        /// <summary>
        /// Look for textBoxes, DataGrids and attach the virtual keyboard or detach the virtual keyboard to those fields
        /// </summary>
        /// <param name="ctrl">Controls to work on (it can be a form or a user control)</param>
        /// <param name="Attach">Flag to either attach (true) or detach (false)</param>
        private static void AttachDetachControl(Control ctrl, bool Attach)
        {
            // is this a text box
            TextBox tBoxCtrl = ctrl as TextBox;
            if (tBoxCtrl != null)
            {
                if (Attach == true)
                {
                    // The handlers are shared static delegates, so the same instances are removed
                    // on detach; attaching twice adds the handler twice.
                    tBoxCtrl.Enter += m_enterHandler;
                    tBoxCtrl.Leave += m_leaveHandler;
                }
                else
                {
                    tBoxCtrl.Enter -= m_enterHandler;
                    tBoxCtrl.Leave -= m_leaveHandler;
                }
            }

            DataGridView gridCtrl = ctrl as DataGridView;
            if (gridCtrl != null)
            {
                if (Attach == true)
                {
                    // Grids are handled per cell edit rather than by focus, so the keyboard
                    // appears only while a cell is being edited.
                    gridCtrl.CellBeginEdit += m_GridEnter;
                    gridCtrl.CellEndEdit += m_GridLeave;
                }
                else
                {
                    gridCtrl.CellBeginEdit -= m_GridEnter;
                    gridCtrl.CellEndEdit -= m_GridLeave;
                }
            }
        }
        /// <summary>
        /// Followed by AttachDetachControl this will scan the form to find those significant TextBox fileds to attach the keyboard to them
        /// </summary>
        /// <param name="ctrl">The highest form parent panel where the algorithm will start looking for text fields</param>
        /// <param name="Attach">Flag to either attach (true) or detach (false)</param>
        private static void AttachDetachMetaControl(Control ctrl, bool Attach)
        {
            // If a control matches several of the types below, the last match wins; the
            // SplitContainer case assigns Panel2 after visiting Panel1.
            Control.ControlCollection control = null;
            Form form = ctrl as Form;
            if (form != null)
            {
                control = form.Controls;
            }
            // is this a user control
            UserControl usercontrol = ctrl as UserControl;
            if (usercontrol != null)
            {
                control = usercontrol.Controls;
            }
            GroupBox groupBox = ctrl as GroupBox;
            if (groupBox != null)
            {
                control = groupBox.Controls;
            }
            Panel panel = ctrl as Panel;
            if (panel != null)
            {
                control = panel.Controls;
            }
            TabPage tp = ctrl as TabPage;
            if (tp != null)
            {
                control = tp.Controls;
            }
            SplitContainer split = ctrl as SplitContainer;
            if (split != null)
            {
                //first panel1
                foreach (Control c in split.Panel1.Controls)
                {
                    // Panel1 is walked here because the shared loop below only takes a single
                    // collection, which is set to Panel2.
                    AttachDetachMetaControl(c, Attach);
                }
                // then panel2
                control = split.Panel2.Controls;
            }
            // Anything that is not a known container is treated as a leaf; only TextBox and
            // DataGridView are acted on, and other leaves are ignored.
            if (control != null)
            {
                foreach (Control c in control)
                {
                    AttachDetachMetaControl(c, Attach);
                };
            }
            else
            {
                //not a usercontrol nor a form
                AttachDetachControl(ctrl, Attach);
            }
        }
        /// <summary>
        ///CheckKeyboardPresent: Returns true when at least one keyboard device is present on the machine.
        /// </summary>
        /// <returns></returns>
        private static bool CheckKeyboardPresent()
        {
            // Any failure, including an exception from the native calls, results in false, meaning
            // that no keyboard is present.
            bool bRetVal = false;
            uint RequiredSize = 0;
            Guid[] ClassGuidList = new Guid[1];
            // The first call uses a one-slot buffer; RequiredSize reports how many GUIDs exist in
            // total.
            if (SetupDiClassGuidsFromName("keyboard", ref ClassGuidList[0], 1, out RequiredSize) == true)
            {
                // A second call with a larger buffer is needed when the keyboard class has more
                // than one GUID.
                if (RequiredSize > 1)
                {
                    ClassGuidList = new Guid[RequiredSize];
                    // If the first call reported zero GUIDs, ClassGuidList[0] would not exist;
                    // that cannot happen here because RequiredSize is above 1.
                    SetupDiClassGuidsFromName("keyboard", ref ClassGuidList[0], RequiredSize, out RequiredSize);
                }
                int KeyboardCount = 0;
                try
                {
                    for (int i = 0; i < RequiredSize; i++)
                    {
                        //value 2 is for present instead of 4 that is for all which includes those that are even disabled.                
                        IntPtr DeviceInfoSet = SetupDiGetClassDevs(ref ClassGuidList[i], 0, IntPtr.Zero, DIGCF_PRESENT);
                        // ToInt64 keeps a 64-bit handle whole before it is compared with -1.
                        if (DeviceInfoSet.ToInt64() != INVALID_HANDLE_VALUE)
                        {
                            SP_DEVINFO_DATA did = new SP_DEVINFO_DATA();
                            did.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                            did.devInst = 0;     // This is the handle to our device instance, not required at this stage  
                            did.classGuid = System.Guid.Empty;   // GUID not needed at this point  
                            did.reserved = IntPtr.Zero;  // This is reserved data, we don't need it!  
                            // Enumeration stops at the first index the API refuses, which it does
                            // once past the last device.
                            for (uint j = 0; SetupDiEnumDeviceInfo(DeviceInfoSet, j, did) == true; j++)
                            {
                                KeyboardCount++;
                            }
                            // Each device set must be released, or the handle leaks on every
                            // check.
                            SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                        }
                    }
                    if (KeyboardCount > 0)
                    {
                        bRetVal = true;
                    }
                }
                catch { }
            }
            return bRetVal;
        }
        private static void AttachDetachFormOrUserControl(Control metaCtrl, bool Attach)
        {
            // Off embedded systems, neither attach nor detach does anything.
            if (TaldaZo.WmiUtils.Is_Embedded_OS() == false)
            {
                return;
            }
            // A physical keyboard prevents attaching, but detaching always goes ahead, so handlers
            // attached earlier can still be removed.
            if ((Attach == true) && (CheckKeyboardPresent() == true))
            {
                return;
            }
         
            Control.ControlCollection control = null;
            // is this a usercontrol or a form 
            Form form = metaCtrl as Form;
            if (form != null)
            {
                control = form.Controls;
            }
            UserControl usercontrol = metaCtrl as UserControl;
            if (usercontrol != null)
            {
                control = usercontrol.Controls;
            }
            TabPage tp = metaCtrl as TabPage;
            if (tp != null)
            {
                control = tp.Controls;
            }
            // let's now attach the generic handler to watch for the focus to show and hide the virtual keyboard 
            if (control != null)
            {
                foreach (Control c in control)
                {
                    TabControl ctrl = c as TabControl;
                    if (ctrl != null)
                    {
                        // Each page of a TabControl is walked, not only the selected one, so
                        // fields on hidden pages get the handlers as well.
                        foreach (TabPage page in ctrl.TabPages)
                        {
                            AttachDetachMetaControl(page, Attach);
                        }
                    }
                    else
                    {
                        AttachDetachMetaControl(c, Attach);
                    }
                }
            }
        }
        #endregion
        #region delegates

        private static EventHandler m_enterHandler = new EventHandler(text_Enter);
        private static EventHandler m_leaveHandler = new EventHandler(text_Leave);
        private static DataGridViewCellCancelEventHandler m_GridEnter = new DataGridViewCellCancelEventHandler(grid_CellBeginEdit);
        private static DataGridViewCellEventHandler m_GridLeave = new DataGridViewCellEventHandler(grid_CellEndEdit);

        private static void grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            DataGridView dv = sender as DataGridView;
            if (dv != null)
            {
                // Only text cells bring up the keyboard; check box and combo cells do not.
                if (dv.Rows[e.RowIndex].Cells[e.ColumnIndex].EditType == typeof(DataGridViewTextBoxEditingControl))
                {
                    DisplayOnScreenKeyboard();
                }
            }
        }
        private static void grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            CloseOnScreenKeyboard();
        }
        private static void text_Leave(object sender, EventArgs e)
        {
            CloseOnScreenKeyboard();
        }
        private static void text_Enter(object sender, EventArgs e)
        {
            DisplayOnScreenKeyboard();
        }
        #endregion
        public static void ConnectOnScreenKeyboardToAllTextBoxes(Form form)
        {
            AttachDetachFormOrUserControl(form, true);

        }
        public static void DisconnectOnScreenKeyboardToAllTextBoxes(Form form)
        {
            AttachDetachFormOrUserControl(form, false);
        }
        public static void ConnectOnScreenKeyboardToAllTextBoxes(UserControl user)
        {
            AttachDetachFormOrUserControl(user, true);

        }
        public static void DisconnectOnScreenKeyboardToAllTextBoxes(UserControl user)
        {
            AttachDetachFormOrUserControl(user, false);
        }
        public static void ConnectOnScreenKeyboardToAllTextBoxes(TabPage tabPage)
        {
            AttachDetachFormOrUserControl(tabPage, true);

        }
        public static void DisconnectOnScreenKeyboardToAllTextBoxes(TabPage tabPage)
        {
            AttachDetachFormOrUserControl(tabPage, false);
        }
    }
}
