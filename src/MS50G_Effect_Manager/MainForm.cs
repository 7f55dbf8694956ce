/*
 * Lets the user pick effect files from a checked list and writes them to a pedal found over MIDI,
 * together with a fixed must-write list. The constructor loads data through AppData, fills the
 * list, scans the MIDI ports and checks the device ID. Every check change then recalculates the
 * count, the remaining-space bar and whether writing is allowed. Writing runs on a background
 * thread through a fixed chain of Process_ steps: ID, mode, semaphore, file mode, format and
 * descriptor, then open, write and close for each file, then file mode end and semaphore release.
 * Failing steps do their own cleanup and most show an alert. The worker posts UI updates through
 * BeginInvoke, and a shared stop flag lets Dispose end it between steps.
 */
namespace MS50G_Effect_Manager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    public partial class MainForm : Form
    {
        private Container components;
        /// <summary>
        /// When false, SelectEffectsListBox_ItemCheck does nothing, so check changes made by code
        /// skip the per-item limit check and recalculation; those callers recalculate once
        /// afterwards.
        /// </summary>
        protected bool _enableItemCheckEvent;
        /// <summary>
        /// Set by the Write Effects button and not reset afterwards; while it is non-null, WndProc
        /// skips rescans, and ReleaseResources joins it.
        /// </summary>
        private Thread _effectWriteThread;
        protected AppData _appData;
        protected MyMidi _myMidi;
        protected bool _stopDeviceCheckFlag;
        /// <summary>
        /// Set by ReleaseResources and polled by StartWritingProcess between protocol steps, so a
        /// running write stops at its next check.
        /// </summary>
        protected bool _stopThreadFlag;
        private Button ExitButton;
        private Label FoundLabel;
        protected AboutAppForm _aboutAppForm;
        protected LicenseInformatinForm _licenseInfoForm;
        private MenuStrip menuStrip1;
        private Button RescanDeviceButton;
        private Label RemainLabel;
        private ProgressBar RemainProgress;
        private Button SelectAllButton;
        private Button SelectNoneButton;
        private Label SelectedNumLabel;
        private Label SelectEffectsLabel;
        private CheckedListBox SelectEffectsListBox;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem aboutMS50GEffectManagerToolStripMenuItem;
        private ToolStripMenuItem licenseInformationToolStripMenuItem;
        private Label ProgressLabel;
        private ProgressBar WriteProgress;
        private Button WriteEffectsButton;

        /// <summary>
        /// Runs on the UI thread; the worker reaches it only through BeginInvoke with
        /// UpdateWriteProgressDelegate.
        /// </summary>
        protected void UpdateWriteProgress(int progressValue)
        {
            this.WriteProgress.Value = progressValue;
        }

        /// <summary>
        /// Target of ExitButtonEnableDelegate, posted by EnableExitButton so that it runs on the UI
        /// thread.
        /// </summary>
        protected void ExitButtonEnable()
        {
            this.ExitButton.Enabled = true;
        }

        public MainForm()
        {
            // Stays false if an exception escapes, and the finally block then disposes the partly
            // built form; the fatal early returns set it first so they skip that.
            bool completed = false;
            try
            {
                this._appData = new AppData();
                this._myMidi = new MyMidi();
                this._licenseInfoForm = null;
                this._aboutAppForm = null;
                this._stopThreadFlag = false;
                this._stopDeviceCheckFlag = false;
                this.EnableItemCheckEvent();
                int index;
                bool selected;
                // LoadDat fills this with the names of effects it could not find; it is only read
                // for code 6.
                List<string> notFoundEffectList = new List<string>();
                // Codes 2 to 5 are fatal and close the form. Code 6 only reports each missing
                // effect and loading continues. Any other value is ignored.
                int errorDat = this._appData.LoadDat(notFoundEffectList);
                if (errorDat != 0)
                {
                    switch (errorDat)
                    {
                        case 2:
                            Alert.ShowAlertDatFileNotFound();
                            base.Close();
                            completed = true;
                            return;

                        case 3:
                            Alert.ShowAlertLoadingDatFileFailed();
                            base.Close();
                            completed = true;
                            return;

                        case 4:
                            Alert.ShowAlertEffectListNotFound();
                            base.Close();
                            completed = true;
                            return;

                        case 5:
                            Alert.ShowAlertLoadingEffectListFailed();
                            base.Close();
                            completed = true;
                            return;

                        case 6:
                            foreach (string current in notFoundEffectList)
                            {
                                Alert.ShowAlertEffectNotFound(current);
                            }
                            break;

                        default:
                            break;
                    }
                }
                // Read before the list is built so each item can take its last saved check state;
                // if the read fails, items fall back to their default flag.
                bool lastSelectedInfoResult = this._appData.ReadLastSelectedInfo();
                this.InitializeComponent();
                this._appData.TotalMustWriteSize(0x1000);
                // Adding items with a check state raises ItemCheck; with the gate off, the handler
                // skips the limit alert and the per-item recalculation while the list is filled.
                this.DisableItemCheckEvent();
                for (index = 0; index < this._appData.ZdlCount(); index++)
                {
                    if (this._appData.IsDefault(index))
                    {
                        this._appData.ZdlSize(index, 0x1000);
                    }
                    if (lastSelectedInfoResult)
                    {
                        selected = this._appData.LastSelected(index);
                    }
                    else
                    {
                        selected = this._appData.IsDefault(index);
                    }
                    // Items are added in ZDL index order, so list index i is ZDL index i;
                    // TotalWriteSize, SetNextCheckedZDLIndex and WriteLastSelectedInfo all rely on
                    // that.
                    this.SelectEffectsListBox.Items.Add(this._appData.DisplayName(index), selected);
                }
                this.EnableItemCheckEvent();
                // Null event args mean the totals are read from the list as it now stands, with no
                // pending change.
                this.RecalcRemain(null);
                this.UpdateSelectEffectsLabel(null);
                this.WriteProgress.Value = 0;
                this.WriteProgress.Text = "Progress";
                this.ScanMIDIDevice();
                // The device counts as found only when both ports matched, both opened and the
                // reported ID was accepted; && stops at the first failure, so no ID request is
                // sent if opening fails.
                if (this._appData.FoundMidiInput && this._appData.FoundMidiOutput && this.Process_OpenDevice() && this.Process_CheckDeviceID())
                {
                    this._appData.FoundDevice = true;
                }
                this.UpdateFoundLabel();
                this.UpdateWriteButtonEnable(null);
                this.UpdateRescanButton();
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Sets the stop flag and waits for a running write thread to stop at its next check, so
        /// that it is no longer running when the ZDL file and the MIDI ports are closed.
        /// </summary>
        private void ReleaseResources()
        {
            Thread thread = this._effectWriteThread;
            if (thread != null)
            {
                this._stopThreadFlag = true;
                if (thread.IsAlive)
                {
                    thread.Join();
                }
            }
            this._appData.CloseZDLFile();
            this.CloseMIDIPorts();
            this._appData.DeleteDatFolder();
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        /// <summary>
        /// The rescan runs before base handling, and base.WndProc still runs for every message. No
        /// rescan happens once a write thread has been created.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (((m.Msg == 0x219) && (((int) m.WParam) == 7)) && (this._effectWriteThread == null))
            {
                // sendMidi is false when a hardware suspend error is flagged, so RescanDevice then
                // only finds the ports again and sets the error again, without talking to the
                // device.
                bool sendMidi = !this._appData.IsHwSuspendError;
                this.RescanDevice(sendMidi);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Checks unchecked items in list order until the total count reaches limit or the running
        /// size reaches memorySize. The item whose size crosses memorySize is left unchecked,
        /// though its size stays in totalSize. Example: limit 10 with 4 must-write files and 3
        /// checked items stops after 3 more checks.
        /// </summary>
        protected void CheckOnToAllEffect(uint limit, uint sectorSize, uint memorySize)
        {
            this.DisableItemCheckEvent();
            uint count = this.TotalWriteZDLNum(null);
            ulong totalSize = this.TotalWriteSize(null);
            for (int i = 0; i < this.SelectEffectsListBox.Items.Count; i++)
            {
                if (count >= limit)
                {
                    break;
                }
                if (!this.SelectEffectsListBox.GetItemChecked(i))
                {
                    totalSize += (ulong) this._appData.ZdlSize(i, (int) sectorSize);
                    if (totalSize >= memorySize)
                    {
                        break;
                    }
                    this.SelectEffectsListBox.SetItemChecked(i, true);
                    count++;
                }
            }
            this.EnableItemCheckEvent();
        }

        /// <summary>
        /// Checks items from the top until the total count, must-write files included, reaches 199.
        /// The count is read again on each pass because CheckedIndices changes after every
        /// SetItemChecked, and items already checked add nothing. Example: 5 must-write files leave
        /// at most 194 list items checked. Size is not checked here, so UpdateWriteButtonEnable may
        /// then disable writing.
        /// </summary>
        protected void CheckOnToAllEffect()
        {
            this.DisableItemCheckEvent();
            int index = 0;
            while (index < this.SelectEffectsListBox.Items.Count)
            {
                uint count = this.TotalWriteZDLNum(null);
                if (count >= 0xc7L)
                {
                    break;
                }
                this.SelectEffectsListBox.SetItemChecked(index, true);
                index++;
            }
            this.EnableItemCheckEvent();
        }

        /// <summary>
        /// Events are gated off so that unchecking each item does not trigger a recalculation;
        /// SelectNoneButton_Click recalculates once afterwards.
        /// </summary>
        protected void CheckOffToAllEffect()
        {
            this.DisableItemCheckEvent();
            for (int i = 0; i < this.SelectEffectsListBox.Items.Count; i++)
            {
                this.SelectEffectsListBox.SetItemChecked(i, false);
            }
            this.EnableItemCheckEvent();
        }

        /// <summary>
        /// Clears all found flags and the suspend error first, so a rescan starts from nothing.
        /// </summary>
        protected void ScanMIDIDevice()
        {
            string deviceName = MidiNative.DeviceName;
            this._appData.FoundMidiInput = false;
            this._appData.FoundMidiOutput = false;
            this._appData.FoundDevice = false;
            this._appData.IsHwSuspendError = false;
            for (int index = 0; index < this._myMidi.GetInputDeviceCount(); index++)
            {
                string inputName = this._myMidi.GetInputDeviceName(index);
                // Names are upper-cased before an ordinal comparison, so the case of the port name
                // does not matter, but DeviceName itself has to be upper case to match. Only the
                // first matching input is recorded.
                if (string.Equals(inputName.ToUpperInvariant(), deviceName))
                {
                    this._appData.AddInputDeviceIndex(index);
                    this._appData.FoundMidiInput = true;
                    break;
                }
            }
            for (int index = 0; index < this._myMidi.GetOutputDeviceCount(); index++)
            {
                string outputName = this._myMidi.GetOutputDeviceName(index);
                // The same rule applies to outputs; input and output indices are looked up
                // independently.
                if (string.Equals(outputName.ToUpperInvariant(), deviceName))
                {
                    this._appData.AddOutputDeviceIndex(index);
                    this._appData.FoundMidiOutput = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Writing is allowed only with a found device, no suspend error, at least one effect
        /// checked in the list (must-write files alone don't count), and a total write size
        /// strictly below TotalFreeSize. Passing the pending ItemCheck args lets the check see a
        /// change before the list applies it.
        /// </summary>
        protected void UpdateWriteButtonEnable(ItemCheckEventArgs e)
        {
            bool flag = true;
            if (!this._appData.FoundDevice)
            {
                flag = false;
            }
            else if (this._appData.IsHwSuspendError)
            {
                flag = false;
            }
            else if (this.TotalWriteZDLNumWithoutMustWrite(e) <= 0)
            {
                flag = false;
            }
            else if (this.TotalFreeSize() <= this.TotalWriteSize(e))
            {
                flag = false;
            }
            this.WriteEffectsButton.Enabled = flag;
        }

        protected void UpdateRescanButton()
        {
            if (this._appData.IsHwSuspendError)
            {
                this.RescanDeviceButton.Enabled = false;
            }
            else
            {
                this.RescanDeviceButton.Enabled = true;
            }
        }

        /// <summary>
        /// Stored indices are cleared and ports closed before scanning, so old indices and open
        /// handles don't carry over. ScanMIDIDevice resets FoundDevice, so it becomes true again
        /// only after a successful open and ID check.
        /// </summary>
        protected void RescanDevice(bool sendMidi)
        {
            this._appData.RemoveAllDeviceIndex();
            this.CloseMIDIPorts();
            this.ScanMIDIDevice();
            if (this._appData.FoundMidiInput && this._appData.FoundMidiOutput)
            {
                if (sendMidi)
                {
                    if (this.Process_OpenDevice() && this.Process_CheckDeviceID())
                    {
                        this._appData.FoundDevice = true;
                    }
                }
                else
                {
                    // Without MIDI traffic the device is marked as suspended, which keeps the
                    // write and rescan buttons disabled. The flag stays set across device-message
                    // rescans for as long as both ports are found.
                    this._appData.IsHwSuspendError = true;
                }
            }
            this.UpdateWriteButtonEnable(null);
            this.UpdateFoundLabel();
            this.UpdateRescanButton();
        }

        /// <summary>
        /// ItemCheck fires before the list applies the change, so CheckedIndices does not yet
        /// include it, and the pending NewValue is added or removed here. Example: 3 must-write
        /// files and 10 checked items with a pending check give 14.
        /// </summary>
        protected uint TotalWriteZDLNum(ItemCheckEventArgs e)
        {
            uint count = (uint) this._appData.MustWriteList.Count;
            count += (uint) this.SelectEffectsListBox.CheckedIndices.Count;
            if (e != null)
            {
                if (e.NewValue == CheckState.Checked)
                {
                    count++;
                }
                else
                {
                    count--;
                }
            }
            return count;
        }

        /// <summary>
        /// Same pending-change adjustment, counting only the items checked in the list.
        /// </summary>
        protected uint TotalWriteZDLNumWithoutMustWrite(ItemCheckEventArgs e)
        {
            uint count = (uint) this.SelectEffectsListBox.CheckedIndices.Count;
            if (e != null)
            {
                if (e.NewValue == CheckState.Checked)
                {
                    count++;
                }
                else
                {
                    count--;
                }
            }
            return count;
        }

        /// <summary>
        /// In the write path, only ExitButton is turned back on afterwards, through
        /// EnableExitButton; the other controls stay disabled.
        /// </summary>
        protected void SetUIEnable(bool state)
        {
            this.WriteEffectsButton.Enabled = state;
            this.ExitButton.Enabled = state;
            this.SelectAllButton.Enabled = state;
            this.SelectNoneButton.Enabled = state;
            this.RescanDeviceButton.Enabled = state;
            this.SelectEffectsListBox.Enabled = state;
        }

        /// <summary>
        /// Worked example with free = 0x2b2f98 (2,830,232) and used = 1,415,116: remainSize =
        /// 1,415,116, ratio 0.5, remainPercent = 50. The label then shows Remain 50%, and the bar
        /// shows 100 - 50 = 50 used. Once used exceeds free, remainPercent goes negative,
        /// barPercent goes above 100 and is capped for the bar, and the bar turns red.
        /// </summary>
        protected void RecalcRemain(ItemCheckEventArgs e)
        {
            ulong writeSize = this.TotalWriteSize(e);
            double remainSize = ((double) this.TotalFreeSize()) - writeSize;
            double remainRatio = remainSize / ((double) this.TotalFreeSize());
            double remainPercent = remainRatio * 100.0;
            // The cast truncates toward zero, so 49.7 remaining shows 49 and the bar shows 51.
            int labelPercent = (int) remainPercent;
            int barPercent = 100 - labelPercent;
            double usedPercent = 100.0 - remainPercent;
            // writeSize is unsigned, so remainPercent never exceeds 100 and barPercent is never
            // negative; only the upper bound needs capping.
            this.RemainProgress.Value = (barPercent >= 100) ? 100 : barPercent;
            // usedPercent uses the unrounded value, so the bar turns red exactly when the write
            // size reaches the free size, matching the strict test in UpdateWriteButtonEnable.
            if (usedPercent >= 100.0)
            {
                this.RemainProgress.ForeColor = Color.FromArgb(0xff, 0xff, 0, 0);
            }
            else
            {
                this.RemainProgress.ForeColor = Color.FromArgb(0xff, 0x33, 0x99, 0xff);
            }
            this.UpdateRemainLabel(labelPercent);
        }

        protected void UpdateSelectEffectsLabel(ItemCheckEventArgs e)
        {
            // Example: 3 of 120 effects checked shows "3 / 120"; must-write files are left out of
            // the first number.
            string text = string.Format("{0} / {1}", this.TotalWriteZDLNumWithoutMustWrite(e), this._appData.ZdlCount());
            this.SelectedNumLabel.Text = text;
        }

        protected ulong TotalWriteSize(ItemCheckEventArgs e)
        {
            // Must-write files are always included; each checked item's size is then added.
            ulong totalSize = (ulong) this._appData.TotalMustWriteSize(0x1000);
            foreach (int index in this.SelectEffectsListBox.CheckedIndices)
            {
                totalSize += (ulong) this._appData.ZdlSize(index, 0x1000);
            }
            if (e != null)
            {
                if (e.NewValue == CheckState.Checked)
                {
                    totalSize += (ulong) this._appData.ZdlSize(e.Index, 0x1000);
                }
                else
                {
                    // The item being unchecked is still in CheckedIndices at this point, so its
                    // size is subtracted back out.
                    totalSize -= (ulong) this._appData.ZdlSize(e.Index, 0x1000);
                }
            }
            return totalSize;
        }

        protected void UpdateRemainLabel(int percentage)
        {
            this.RemainLabel.Text = string.Format("Remain  {0}%", percentage);
        }

        protected void ShowDialogWhenErrorBlock(uint timingNo, int errorStatus)
        {
            // -10829 and -10833 get their own alerts (a timeout alert with the step number, and a
            // device-not-found alert); any other code goes to the generic alert with its raw
            // value.
            if (errorStatus == -10829)
            {
                Alert.ShowAlertTimeOutError(timingNo.ToString());
            }
            else if (errorStatus == -10833)
            {
                Alert.ShowAlertDeviceNotFound();
            }
            else
            {
                Alert.ShowAlertError(errorStatus);
            }
        }

        /// <summary>
        /// A fixed budget of 2,830,232 that the write size is compared against; nothing is read
        /// from the device.
        /// </summary>
        protected uint TotalFreeSize()
        {
            return 0x2b2f98;
        }

        protected void UpdateFoundLabel()
        {
            if (this._appData.FoundDevice)
            {
                this.FoundLabel.Text = "MS-50G found.";
            }
            else
            {
                this.FoundLabel.Text = "Device not found.";
            }
        }

        protected void EnableItemCheckEvent()
        {
            this._enableItemCheckEvent = true;
        }

        protected void DisableItemCheckEvent()
        {
            this._enableItemCheckEvent = false;
        }

        /// <summary>
        /// Runs on the worker thread. A failing step has already done its own alert and cleanup, so
        /// this method only returns. The stop flag is checked after each step, so closing the form
        /// ends the write at the next step boundary.
        /// </summary>
        protected void StartWritingProcess()
        {
            if (!this.Process_CheckDeviceID() || this._stopThreadFlag)
            {
                return;
            }
            if (!this.Process_CheckDeviceMode() || this._stopThreadFlag)
            {
                return;
            }
            if (!this.Process_GetSemaphore() || this._stopThreadFlag)
            {
                return;
            }
            if (!this.Process_FileModeStart() || this._stopThreadFlag)
            {
                return;
            }
            if (!this.Process_FileFormat() || this._stopThreadFlag)
            {
                return;
            }
            if (!this.Process_Discriptor() || this._stopThreadFlag)
            {
                return;
            }
            // Must-write files go first, then the checked list items, all inside one file-mode
            // session.
            List<string> mustWriteList = this._appData.MustWriteList;
            double progress = 0.0;
            for (int i = 0; i < mustWriteList.Count; i++)
            {
                if (!this.Process_FileOpen(mustWriteList[i], 1))
                {
                    return;
                }
                this._appData.OpenMustWriteFile(i);
                // Each file is sent in 0xd00-byte (3,328-byte) chunks; AddCurrentZDLDataPoint
                // moves the read position on only after a chunk has been accepted.
                while (!this._appData.IsZDLDataEnd())
                {
                    byte[] currentZDLData = this._appData.GetCurrentZDLData(0xd00);
                    if (!this.Process_FileWrite(currentZDLData))
                    {
                        return;
                    }
                    this._appData.AddCurrentZDLDataPoint(0xd00);
                }
                // The local file is closed before the device-side close, so it is not left open if
                // that close fails and the method returns.
                this._appData.CloseZDLFile();
                if (!this.Process_FileClose() || this._stopThreadFlag)
                {
                    return;
                }
                // Progress adds up as a double and is truncated only for display, so rounding does
                // not pile up across files. Example: 3 files at 33.33 each show 33, 66 and 99, and
                // the final post sets 100.
                progress += this._appData.ProgressPerZDL;
                // Controls belong to the UI thread, so the update is posted there rather than set
                // from this thread.
                base.BeginInvoke(new UpdateWriteProgressDelegate(this.UpdateWriteProgress), (int) progress);
            }
            if (this._stopThreadFlag)
            {
                return;
            }
            // Moves CurrentZDLIndex onto the first checked item at or after its current value. The
            // list is disabled during the write, so the check states read from this thread stay
            // fixed.
            this.SetNextCheckedZDLIndex();
            while (this._appData.CurrentZDLIndex < this._appData.ZdlCount())
            {
                string fileName = this._appData.FileName(this._appData.CurrentZDLIndex);
                if (!this.Process_FileOpen(fileName, 1))
                {
                    return;
                }
                this._appData.OpenZDLFile(this._appData.CurrentZDLIndex);
                while (!this._appData.IsZDLDataEnd())
                {
                    byte[] currentZDLData = this._appData.GetCurrentZDLData(0xd00);
                    if (!this.Process_FileWrite(currentZDLData))
                    {
                        return;
                    }
                    this._appData.AddCurrentZDLDataPoint(0xd00);
                }
                this._appData.CloseZDLFile();
                if (!this.Process_FileClose() || this._stopThreadFlag)
                {
                    return;
                }
                progress += this._appData.ProgressPerZDL;
                base.BeginInvoke(new UpdateWriteProgressDelegate(this.UpdateWriteProgress), (int) progress);
                // Steps past the file just written before searching again; otherwise
                // SetNextCheckedZDLIndex would stop on the same checked item.
                this._appData.CurrentZDLIndex++;
                this.SetNextCheckedZDLIndex();
            }
            if (!this._stopThreadFlag)
            {
                base.BeginInvoke(new UpdateWriteProgressDelegate(this.UpdateWriteProgress), 100);
                // The selection is saved and completion shown only if leaving file mode and
                // releasing the semaphore both succeed. && skips the release if ending file mode
                // fails or a stop was requested.
                if ((this.Process_FileModeEnd() && !this._stopThreadFlag) && this.Process_ReleaseSemaphore())
                {
                    this.WriteLastSelectedInfo();
                    Alert.ShowAlertWriteEffectsComplete();
                    this.CloseMIDIPorts();
                    // On success only Exit is enabled again; the other controls stay disabled from
                    // SetUIEnable(false).
                    this.EnableExitButton();
                }
            }
        }

        protected void CloseMIDIPorts()
        {
            this._myMidi.CloseInputDevice();
            this._myMidi.CloseOutputDevice();
        }

        protected void ErrorProcess(int timing, int error)
        {
            this.ShowDialogWhenErrorBlock((uint) timing, error);
            this.CloseMIDIPorts();
            // For the device-not-found code, the Exit button is not enabled here.
            if (error != -10833)
            {
                this.EnableExitButton();
            }
        }

        /// <summary>
        /// Used when a device reply carries a nonzero status; it shows the step and code, then
        /// closes the ports.
        /// </summary>
        protected void ErrorProcessRespondence(int timing, int error)
        {
            Alert.ShowAlertFailedRespondenceReceived(timing, error);
            this.CloseMIDIPorts();
            this.EnableExitButton();
        }

        protected void EnableExitButton()
        {
            // Goes through BeginInvoke because it is called from the worker thread as well as the
            // UI thread.
            if (this.Visible || !this.IsDisposed)
            {
                base.BeginInvoke(new ExitButtonEnableDelegate(this.ExitButtonEnable));
            }
        }

        protected bool Process_OpenDevice()
        {
            // Uses the first stored index for each direction. If either is -1, nothing is opened
            // and false is returned without an alert.
            int inputIndex = this._appData.InputDeviceIndex(0);
            int outputIndex = this._appData.OutputDeviceIndex(0);
            if ((inputIndex != -1) && (outputIndex != -1))
            {
                if (!this._myMidi.OpenInputDevice(inputIndex))
                {
                    Alert.ShowAlertCantOpenMIDIInDevice();
                    this.EnableExitButton();
                    return false;
                }
                if (!this._myMidi.OpenOutputDevice(outputIndex))
                {
                    // The input port opened above is closed again, so a failed open leaves neither
                    // port open.
                    this._myMidi.CloseInputDevice();
                    Alert.ShowAlertCantOpenMIDIOutDevice();
                    this.EnableExitButton();
                    return false;
                }
                return true;
            }
            return false;
        }

        protected bool Process_CheckDeviceID()
        {
            int error = this._myMidi.CheckDeviceID();
            if (error != 0)
            {
                this.ErrorProcess(1, error);
                return false;
            }
            // 0x58 is the MS-50G's device ID.
            if (this._myMidi._deviceID != 0x58)
            {
                Alert.ShowAlertIllegalDeviceConnected();
                this.EnableExitButton();
                return false;
            }
            // Saved only after the ID check passes; WriteEffectsButton_Click zeroes these before
            // each write.
            this._appData.ConnectedDeviceID = this._myMidi._deviceID;
            this._appData.ConnectedDeviceVersion = this._myMidi._version;
            return true;
        }

        protected bool Process_CheckDeviceMode()
        {
            int error = this._myMidi.InfoRead();
            if (error != 0)
            {
                this.ErrorProcess(2, error);
                return false;
            }
            // Info 1 is boot mode, where the pedal takes no effects.
            if (this._myMidi.m_Info == 1)
            {
                Alert.ShowAlertConnectDeviceOnBootMode();
                this.EnableExitButton();
                return false;
            }
            return true;
        }

        protected bool Process_GetSemaphore()
        {
            // Three failures are checked in turn: the call's own error, a nonzero semaphore status
            // and a nonzero sysc status. The first two go to ErrorProcess with step 3, the last to
            // the response alert.
            int semaphoreStatus = 0;
            int syscStatus = 0;
            int error = this._myMidi.SendGetSemaphore(ref semaphoreStatus, ref syscStatus);
            if (error != 0)
            {
                this.ErrorProcess(3, error);
                return false;
            }
            if (semaphoreStatus != 0)
            {
                this.ErrorProcess(3, semaphoreStatus);
                return false;
            }
            if (syscStatus != 0)
            {
                this.ErrorProcessRespondence(1, syscStatus);
                return false;
            }
            return true;
        }

        protected bool Process_FileModeStart()
        {
            // Each failure path here releases the semaphore taken in the previous step before
            // returning false.
            int fileModeStatus = 0;
            int errorCode = 0;
            int error = this._myMidi.SendFileModeStart(2, ref fileModeStatus, ref errorCode);
            if (error != 0)
            {
                this.ShowDialogWhenErrorBlock(4, error);
                this.EnableExitButton();
                this.Process_ReleaseSemaphore();
                return false;
            }
            if (fileModeStatus != 0)
            {
                this.ShowDialogWhenErrorBlock(4, 0);
                this.EnableExitButton();
                this.Process_ReleaseSemaphore();
                return false;
            }
            if (errorCode != 0)
            {
                Alert.ShowAlertFailedRespondenceReceived(2, errorCode);
                this.EnableExitButton();
                this.Process_ReleaseSemaphore();
                return false;
            }
            return true;
        }

        protected bool Process_FileModeEnd()
        {
            // Only an error from the call itself releases the semaphore here, with no alert. The
            // status failures report and close the ports without releasing it. The error paths of
            // later steps also call this and ignore its result.
            int fileModeStatus = 0;
            int errorCode = 0;
            int error = this._myMidi.SendFileModeEnd(2, ref fileModeStatus, ref errorCode);
            if (error != 0)
            {
                this.EnableExitButton();
                this.Process_ReleaseSemaphore();
                return false;
            }
            if (fileModeStatus != 0)
            {
                this.ErrorProcess(10, fileModeStatus);
                return false;
            }
            if (errorCode != 0)
            {
                this.ErrorProcessRespondence(5, errorCode);
                return false;
            }
            return true;
        }

        protected bool Process_FileFormat()
        {
            // From here on, failures go through Process_FileModeEndByError or
            // Process_FileModeEndByErrorRespondence, which also end file mode on the device.
            int fileModeStatus = 0;
            int error = this._myMidi.SendFileFormat(ref fileModeStatus);
            if (error != 0)
            {
                this.Process_FileModeEndByError(5, error);
                return false;
            }
            if (fileModeStatus != 0)
            {
                this.Process_FileModeEndByErrorRespondence(1, fileModeStatus);
                return false;
            }
            return true;
        }

        protected bool Process_Discriptor()
        {
            int error = this._myMidi.SendFileDiscriptor();
            if (error != 0)
            {
                this.Process_FileModeEndByError(6, error);
                return false;
            }
            return true;
        }

        protected bool Process_FileOpen(string path, int flag)
        {
            uint fileHandle = 0;
            int error = this._myMidi.SendFileOpen(path, flag, ref fileHandle);
            if (error != 0)
            {
                this.Process_FileModeEndByError(7, error);
                return false;
            }
            // The handle is kept in AppData, where Process_FileWrite and Process_FileClose read
            // it, so only one device file is open at a time.
            this._appData.FileHandle = fileHandle;
            return true;
        }

        protected bool Process_FileClose()
        {
            int fileModeStatus = 0;
            int error = this._myMidi.SendFileClose(this._appData.FileHandle, ref fileModeStatus);
            if (error != 0)
            {
                this.Process_FileModeEndByError(9, error);
                return false;
            }
            if (fileModeStatus != 0)
            {
                this.Process_FileModeEndByErrorRespondence(3, fileModeStatus);
                return false;
            }
            return true;
        }

        protected bool Process_FileWrite(byte[] data)
        {
            // Resends the same chunk while the error comes with a sysc status of -100, up to 5
            // attempts in all; any other error stops at once. Example: four -100 failures followed
            // by success return true on the fifth call, while five -100 failures end with the
            // response alert for step 2.
            int attempts = 0;
            int syscStatus;
            int error;
            do
            {
                syscStatus = 0;
                error = this._myMidi.SendFileWrite(this._appData.FileHandle, data, ref syscStatus);
                if (error == 0)
                {
                    return true;
                }
                if (syscStatus != -100)
                {
                    // Closes the local file before ending file mode, since StartWritingProcess
                    // returns without closing it.
                    this._appData.CloseZDLFile();
                    this.Process_FileModeEndByError(8, error);
                    return false;
                }
                attempts++;
            }
            while (attempts < 5);
            this._appData.CloseZDLFile();
            this.Process_FileModeEndByErrorRespondence(2, syscStatus);
            return false;
        }

        protected void Process_FileModeEndByError(int timing, int error)
        {
            this.ShowDialogWhenErrorBlock((uint) timing, error);
            this.EnableExitButton();
            this.Process_FileModeEnd();
        }

        protected void Process_FileModeEndByErrorRespondence(int timing, int error)
        {
            Alert.ShowAlertFailedRespondenceReceived(timing, error);
            this.EnableExitButton();
            this.Process_FileModeEnd();
        }

        protected void SetNextCheckedZDLIndex()
        {
            // Leaves the index unchanged if that item is already checked; otherwise it moves to
            // the next checked item, or to ZdlCount when none is left. Example: checks [off, off,
            // on] from 0 give 2, and [off, off] give 2, which ends the write loop.
            if (this._appData.CurrentZDLIndex < this._appData.ZdlCount())
            {
                while (!this.SelectEffectsListBox.GetItemChecked(this._appData.CurrentZDLIndex))
                {
                    this._appData.CurrentZDLIndex++;
                    if (this._appData.CurrentZDLIndex >= this._appData.ZdlCount())
                    {
                        return;
                    }
                }
            }
        }

        protected bool Process_ReleaseSemaphore()
        {
            int semaphoreStatus = 0;
            int syscStatus = 0;
            // An error from the call itself closes the ports and enables Exit without an alert;
            // status errors use steps 11 and 6.
            if (this._myMidi.SendReleaseSemaphore(ref semaphoreStatus, ref syscStatus) != 0)
            {
                this.CloseMIDIPorts();
                this.EnableExitButton();
                return false;
            }
            if (semaphoreStatus != 0)
            {
                this.ErrorProcess(11, semaphoreStatus);
                return false;
            }
            if (syscStatus != 0)
            {
                this.ErrorProcessRespondence(6, syscStatus);
                return false;
            }
            return true;
        }

        protected void WriteLastSelectedInfo()
        {
            // Builds one entry per list item in ZDL index order, pairing display name and check
            // state, for ReadLastSelectedInfo to restore on the next start.
            List<LastSelected> lastSelectedInfo = new List<LastSelected>();
            for (int i = 0; i < this._appData.ZdlCount(); i++)
            {
                bool selectedState = this.SelectEffectsListBox.GetItemChecked(i);
                LastSelected item = new LastSelected {
                    displayName = this._appData.DisplayName(i),
                    selectedState = selectedState
                };
                lastSelectedInfo.Add(item);
            }
            this._appData.WriteLastSelectedInfo(lastSelectedInfo);
        }

        /// <summary>
        /// Positions and sizes are in pixels. Event handlers are wired here, so ItemCheck fires for
        /// items added after this call.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.SelectEffectsLabel = new Label();
            this.SelectAllButton = new Button();
            this.SelectNoneButton = new Button();
            this.RemainLabel = new Label();
            this.SelectedNumLabel = new Label();
            this.RemainProgress = new ProgressBar();
            this.RescanDeviceButton = new Button();
            this.WriteEffectsButton = new Button();
            this.ExitButton = new Button();
            this.ProgressLabel = new Label();
            this.WriteProgress = new ProgressBar();
            this.SelectEffectsListBox = new CheckedListBox();
            this.menuStrip1 = new MenuStrip();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.aboutMS50GEffectManagerToolStripMenuItem = new ToolStripMenuItem();
            this.licenseInformationToolStripMenuItem = new ToolStripMenuItem();
            this.FoundLabel = new Label();
            this.menuStrip1.SuspendLayout();
            base.SuspendLayout();
            this.SelectEffectsLabel.AutoSize = true;
            this.SelectEffectsLabel.Location = new Point(13, 0x25);
            this.SelectEffectsLabel.Name = "SelectEffectsLabel";
            this.SelectEffectsLabel.Size = new Size(0x4e, 12);
            this.SelectEffectsLabel.TabIndex = 0;
            this.SelectEffectsLabel.Text = "Select Effects";
            this.SelectAllButton.Location = new Point(15, 0x11f);
            this.SelectAllButton.Name = "SelectAllButton";
            this.SelectAllButton.Size = new Size(0x55, 0x17);
            this.SelectAllButton.TabIndex = 2;
            this.SelectAllButton.TabStop = false;
            this.SelectAllButton.Text = "Select All";
            this.SelectAllButton.UseVisualStyleBackColor = true;
            this.SelectAllButton.Click += new EventHandler(this.SelectAllButton_Click);
            this.SelectNoneButton.Location = new Point(0x6c, 0x11f);
            this.SelectNoneButton.Name = "SelectNoneButton";
            this.SelectNoneButton.Size = new Size(0x55, 0x17);
            this.SelectNoneButton.TabIndex = 3;
            this.SelectNoneButton.TabStop = false;
            this.SelectNoneButton.Text = "Select None";
            this.SelectNoneButton.UseVisualStyleBackColor = true;
            this.SelectNoneButton.Click += new EventHandler(this.SelectNoneButton_Click);
            this.RemainLabel.AutoSize = true;
            this.RemainLabel.Location = new Point(11, 0x144);
            this.RemainLabel.Name = "RemainLabel";
            this.RemainLabel.Size = new Size(0x2b, 12);
            this.RemainLabel.TabIndex = 4;
            this.RemainLabel.Text = "Remain";
            this.SelectedNumLabel.Location = new Point(0x76, 0x144);
            this.SelectedNumLabel.Name = "SelectedNumLabel";
            this.SelectedNumLabel.Size = new Size(0x4a, 12);
            this.SelectedNumLabel.TabIndex = 5;
            this.SelectedNumLabel.Text = "Selected num";
            this.SelectedNumLabel.TextAlign = ContentAlignment.TopRight;
            this.RemainProgress.Location = new Point(13, 0x153);
            this.RemainProgress.Name = "RemainProgress";
            this.RemainProgress.Size = new Size(180, 0x17);
            this.RemainProgress.Style = ProgressBarStyle.Continuous;
            this.RemainProgress.TabIndex = 6;
            this.RescanDeviceButton.Location = new Point(0xf9, 0x52);
            this.RescanDeviceButton.Name = "RescanDeviceButton";
            this.RescanDeviceButton.Size = new Size(180, 0x20);
            this.RescanDeviceButton.TabIndex = 11;
            this.RescanDeviceButton.TabStop = false;
            this.RescanDeviceButton.Text = "Rescan Device";
            this.RescanDeviceButton.UseVisualStyleBackColor = true;
            this.RescanDeviceButton.Click += new EventHandler(this.RescanDeviceButton_Click);
            this.WriteEffectsButton.Location = new Point(0xf9, 0xc6);
            this.WriteEffectsButton.Name = "WriteEffectsButton";
            this.WriteEffectsButton.Size = new Size(180, 0x2c);
            this.WriteEffectsButton.TabIndex = 12;
            this.WriteEffectsButton.TabStop = false;
            this.WriteEffectsButton.Text = "Write Effects";
            this.WriteEffectsButton.UseVisualStyleBackColor = true;
            this.WriteEffectsButton.Click += new EventHandler(this.WriteEffectsButton_Click);
            this.ExitButton.Location = new Point(0xf9, 0xfe);
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Size = new Size(180, 0x2c);
            this.ExitButton.TabIndex = 13;
            this.ExitButton.TabStop = false;
            this.ExitButton.Text = "Exit";
            this.ExitButton.UseVisualStyleBackColor = true;
            this.ExitButton.Click += new EventHandler(this.ExitButton_Click);
            this.ProgressLabel.AutoSize = true;
            this.ProgressLabel.Location = new Point(0xf7, 0x144);
            this.ProgressLabel.Name = "ProgressLabel";
            this.ProgressLabel.Size = new Size(50, 12);
            this.ProgressLabel.TabIndex = 14;
            this.ProgressLabel.Text = "Progress";
            this.WriteProgress.Location = new Point(0xf9, 0x153);
            this.WriteProgress.Name = "WriteProgress";
            this.WriteProgress.Size = new Size(180, 0x17);
            this.WriteProgress.Style = ProgressBarStyle.Continuous;
            this.WriteProgress.TabIndex = 15;
            this.SelectEffectsListBox.CheckOnClick = true;
            this.SelectEffectsListBox.ForeColor = SystemColors.WindowText;
            this.SelectEffectsListBox.FormattingEnabled = true;
            this.SelectEffectsListBox.Location = new Point(13, 0x35);
            this.SelectEffectsListBox.Name = "SelectEffectsListBox";
            this.SelectEffectsListBox.Size = new Size(180, 0xe4);
            this.SelectEffectsListBox.TabIndex = 0x10;
            this.SelectEffectsListBox.TabStop = false;
            this.SelectEffectsListBox.ItemCheck += new ItemCheckEventHandler(this.SelectEffectsListBox_ItemCheck);
            this.menuStrip1.Items.AddRange(new ToolStripItem[] { this.helpToolStripMenuItem });
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(440, 0x18);
            this.menuStrip1.TabIndex = 0x11;
            this.menuStrip1.Text = "menuStrip1";
            this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.aboutMS50GEffectManagerToolStripMenuItem, this.licenseInformationToolStripMenuItem });
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new Size(0x2c, 20);
            this.helpToolStripMenuItem.Text = "Help";
            this.aboutMS50GEffectManagerToolStripMenuItem.Name = "aboutMS50GEffectManagerToolStripMenuItem";
            this.aboutMS50GEffectManagerToolStripMenuItem.Size = new Size(0xeb, 0x16);
            this.aboutMS50GEffectManagerToolStripMenuItem.Text = "About MS-50G Effect Manager";
            this.aboutMS50GEffectManagerToolStripMenuItem.Click += new EventHandler(this.aboutMS50GEffectManagerToolStripMenuItem_Click);
            this.licenseInformationToolStripMenuItem.Name = "licenseInformationToolStripMenuItem";
            this.licenseInformationToolStripMenuItem.Size = new Size(0xeb, 0x16);
            this.licenseInformationToolStripMenuItem.Text = "License Information";
            this.licenseInformationToolStripMenuItem.Click += new EventHandler(this.licenseInformationToolStripMenuItem_Click);
            this.FoundLabel.AutoSize = true;
            this.FoundLabel.Location = new Point(0xf7, 0x35);
            this.FoundLabel.Name = "FoundLabel";
            this.FoundLabel.Size = new Size(0x5e, 12);
            this.FoundLabel.TabIndex = 0x12;
            this.FoundLabel.Text = "Device not found.";
            this.FoundLabel.Click += new EventHandler(this.label1_Click);
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(440, 0x182);
            base.Controls.Add(this.FoundLabel);
            base.Controls.Add(this.SelectEffectsListBox);
            base.Controls.Add(this.WriteProgress);
            base.Controls.Add(this.ProgressLabel);
            base.Controls.Add(this.ExitButton);
            base.Controls.Add(this.WriteEffectsButton);
            base.Controls.Add(this.RescanDeviceButton);
            base.Controls.Add(this.RemainProgress);
            base.Controls.Add(this.SelectedNumLabel);
            base.Controls.Add(this.RemainLabel);
            base.Controls.Add(this.SelectNoneButton);
            base.Controls.Add(this.SelectAllButton);
            base.Controls.Add(this.SelectEffectsLabel);
            base.Controls.Add(this.menuStrip1);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Icon = (Icon) resources.GetObject("$this.Icon");
            base.MainMenuStrip = this.menuStrip1;
            base.MaximizeBox = false;
            base.Name = "MainForm";
            this.Text = "MS-50G Effect Manager";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private void WriteEffectsButton_Click(object sender, EventArgs e)
        {
            this.WriteProgress.Value = 0;
            // The count includes must-write files, matching the two write loops that each add
            // ProgressPerZDL once per file.
            int writeZDLNum = (int) this.TotalWriteZDLNum(null);
            this._appData.CalcProgressPerZDL(writeZDLNum);
            // The list is disabled along with the buttons, so its check states cannot change while
            // the worker reads them.
            this.SetUIEnable(false);
            this._appData.ConnectedDeviceID = 0;
            this._appData.ConnectedDeviceVersion = 0.0;
            this._appData.RespondenceErrorCode = 0;
            // StartWritingProcess runs on this thread; it reuses the MIDI ports opened by the last
            // scan and does not open them again.
            this._effectWriteThread = new Thread(new ThreadStart(this.StartWritingProcess));
            this._effectWriteThread.Start();
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void SelectNoneButton_Click(object sender, EventArgs e)
        {
            this.CheckOffToAllEffect();
            this.RecalcRemain(null);
            this.UpdateWriteButtonEnable(null);
            this.UpdateSelectEffectsLabel(null);
        }

        private void SelectAllButton_Click(object sender, EventArgs e)
        {
            this.CheckOnToAllEffect();
            this.RecalcRemain(null);
            this.UpdateWriteButtonEnable(null);
            this.UpdateSelectEffectsLabel(null);
        }

        private void RescanDeviceButton_Click(object sender, EventArgs e)
        {
            this.RescanDevice(true);
        }

        private void SelectEffectsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void SelectEffectsListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (this._enableItemCheckEvent)
            {
                // Example: 5 must-write files and 194 checked items make 199, and checking another
                // gives 200, which is above 199. The alert shows, and the check is undone by
                // setting NewValue before the list applies it.
                if ((e.NewValue == CheckState.Checked) && (this.TotalWriteZDLNum(e) > 0xc7L))
                {
                    Alert.ShowAlertOverEffectLimit();
                    e.NewValue = CheckState.Unchecked;
                }
                else
                {
                    this.RecalcRemain(e);
                    this.UpdateWriteButtonEnable(e);
                    this.UpdateSelectEffectsLabel(e);
                }
            }
        }

        private void licenseInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Keeps one dialog instance and builds a new one only if the old one has been
            // disposed; ShowDialog opens it modally.
            if (this._licenseInfoForm == null)
            {
                this._licenseInfoForm = new LicenseInformatinForm();
            }
            if (this._licenseInfoForm.IsDisposed)
            {
                this._licenseInfoForm.Dispose();
                this._licenseInfoForm = new LicenseInformatinForm();
            }
            if (this._licenseInfoForm.Visible)
            {
                this._licenseInfoForm.Activate();
            }
            else
            {
                this._licenseInfoForm.ShowDialog();
            }
        }

        private void aboutMS50GEffectManagerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Same reuse pattern as the license dialog.
            if (this._aboutAppForm == null)
            {
                this._aboutAppForm = new AboutAppForm();
            }
            if (this._aboutAppForm.IsDisposed)
            {
                this._aboutAppForm.Dispose();
                this._aboutAppForm = new AboutAppForm();
            }
            if (this._aboutAppForm.Visible)
            {
                this._aboutAppForm.Activate();
            }
            else
            {
                this._aboutAppForm.ShowDialog();
            }
        }

        private void label1_Click(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The finally block makes base disposal run even if releasing resources throws.
                try
                {
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        protected delegate void ExitButtonEnableDelegate();

        protected delegate void UpdateWriteProgressDelegate(int progressValue);
    }
}
