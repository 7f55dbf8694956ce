/*
 * Holds the state of one write session to an effect device. LoadDat extracts a .dat archive found
 * beside the executable into a temp folder and reads its XML catalogue into two lists: effects the
 * user can select, and files that must always be written. For each file, callers open it with
 * OpenZDLFile or OpenMustWriteFile. They then pull chunks with GetCurrentZDLData, advancing the
 * offset with AddCurrentZDLDataPoint until IsZDLDataEnd, and finish with CloseZDLFile. The public
 * flags and counters (state, retry count, device ID, mode, found flags) are plain storage that
 * other code sets and reads between these steps. Per-effect selection is kept across runs in an
 * XML file in the same temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Ionic.Zip;

namespace MS50G_Effect_Manager
{
    public class AppData : IDisposable
    {
        /// <summary>
        /// Selectable effects in catalogue order. The index taken by DisplayName, FileName,
        /// OpenZDLFile and ZdlSize is a position in this list.
        /// </summary>
        protected List<ZdlInfo> _zdlInfoList;
        /// <summary>
        /// File names of catalogue entries flagged MustWrite. They are kept out of _zdlInfoList and
        /// are opened by position through OpenMustWriteFile.
        /// </summary>
        protected List<String> _mustWriteList;
        /// <summary>
        /// Folder under the system temp path that holds both the extracted data and
        /// LastSelected.xml.
        /// </summary>
        protected String _tmpFolderPath;
        /// <summary>
        /// Extraction target. Files are looked up under it, in a subfolder named by _datFolderName.
        /// </summary>
        protected String _datFolderPath;
        /// <summary>
        /// Name of the matched .dat file without its extension, which must also be the name of the
        /// folder inside the archive.
        /// </summary>
        protected String _datFolderName;
        protected List<int> _inputDeviceIndexArray;
        protected List<int> _outputDeviceIndexArray;
        /// <summary>
        /// Stream and reader of the file opened by OpenZDLFile or OpenMustWriteFile. Both are null
        /// when nothing is open.
        /// </summary>
        protected FileStream _currentZDLDataStream;
        protected BinaryReader _currentZDLData;
        protected uint _fileHandle;
        /// <summary>
        /// Read offset advanced by the caller through AddCurrentZDLDataPoint. GetCurrentZDLData
        /// uses it only to clamp lengths, and IsZDLDataEnd compares it with the stream length.
        /// </summary>
        protected long _currentZDLDataPoint;
        protected int _currentState; //0:未処理，1:MIDIメッセージ送信完了
        protected int _currentZDLIndex;
        /// <summary>
        /// Percentage of the whole progress bar given to each file, set by CalcProgressPerZDL.
        /// </summary>
        protected double _progressPerZDL;
        protected int _currentMustWriteIndex;
        protected bool _writingMustEffects;
        protected uint _retrySendCountCRCError;
        protected bool _completeFlag;
        protected byte _deviceMode; //0:init，1:Write，2:Read2
        protected ushort _connectedDeviceID;
        protected double _connectedDeviceVersion;
        protected int _respondenceErrorCode;
        protected bool _foundDevice;
        protected bool _foundMidiInput;
        protected bool _foundMidiOutput;
        protected bool _IsHwSuspendError;

        /// <summary>
        /// Appends a selectable entry with lastSelected always cleared; ReadLastSelectedInfo may
        /// set it later.
        /// </summary>
        protected void AddZDLInfoList(String displayName, String fileName, bool isDefault)
        {
            ZdlInfo data = new ZdlInfo();
            data.displayName = displayName;
            data.fileName = fileName;
            data.isDefault = isDefault;
            data.lastSelected = false;
            _zdlInfoList.Add(data);
        }

        /// <summary>
        /// Returns null for an index at or past the end instead of throwing; the other index
        /// accessors use the same Count check.
        /// </summary>
        protected ZdlInfo ZdlInfo(int index)
        {
            if (_zdlInfoList.Count <= index) { return null; }
            return _zdlInfoList[index];
        }

        protected void SetLastSelected(int index, bool setValue)
        {
            if (_zdlInfoList.Count <= index) { return; }
            _zdlInfoList[index].lastSelected = setValue;
        }

        /// <summary>
        /// Creates the temp folder on first use. Returns null only if the folder still cannot be
        /// found after creation.
        /// </summary>
        protected String LastSelectedInfoFilePath()
        {
            if ((System.IO.Directory.Exists(_tmpFolderPath) == false)
                && (System.IO.Directory.CreateDirectory(_tmpFolderPath).Exists == false))
            {
                return null;
            }
            String path = _tmpFolderPath + "\\" + "LastSelected.xml";
            return path;
        }
        //以下Public

        public List<ZdlInfo> ZdlInfoList { get => _zdlInfoList; private set => _zdlInfoList = value; }
        public List<string> MustWriteList { get => _mustWriteList; private set => _mustWriteList = value; }
        public string TmpFolderPath { get => _tmpFolderPath; private set => _tmpFolderPath = value; }
        public string DatFolderName { get => _datFolderName; private set => _datFolderName = value; }
        public List<int> InputDeviceIndexArray { get => _inputDeviceIndexArray; private set => _inputDeviceIndexArray = value; }
        public List<int> OutputDeviceIndexArray { get => _outputDeviceIndexArray; private set => _outputDeviceIndexArray = value; }
        public BinaryReader CurrentZDLData { get => _currentZDLData; private set => _currentZDLData = value; }
        public uint FileHandle { get => _fileHandle; set => _fileHandle = value; }
        public int CurrentState { get => _currentState; set => _currentState = value; }
        public int CurrentZDLIndex { get => _currentZDLIndex; set => _currentZDLIndex = value; }
        public double ProgressPerZDL { get => _progressPerZDL; private set => _progressPerZDL = value; }
        public int CurrentMustWriteIndex { get => _currentMustWriteIndex; set => _currentMustWriteIndex = value; }
        public bool WritingMustEffects { get => _writingMustEffects; set => _writingMustEffects = value; }
        public uint RetrySendCountCRCError { get => _retrySendCountCRCError; set => _retrySendCountCRCError = value; }
        public bool CompleteFlag { get => _completeFlag; set => _completeFlag = value; }
        public byte DeviceMode { get => _deviceMode; set => _deviceMode = value; }
        public ushort ConnectedDeviceID { get => _connectedDeviceID; set => _connectedDeviceID = value; }
        public double ConnectedDeviceVersion { get => _connectedDeviceVersion; set => _connectedDeviceVersion = value; }
        public int RespondenceErrorCode { get => _respondenceErrorCode; set => _respondenceErrorCode = value; }
        public bool FoundDevice { get => _foundDevice; set => _foundDevice = value; }
        public bool IsHwSuspendError { get => _IsHwSuspendError; set => _IsHwSuspendError = value; }
        public bool FoundMidiInput { get => _foundMidiInput; set => _foundMidiInput = value; }
        public bool FoundMidiOutput { get => _foundMidiOutput; set => _foundMidiOutput = value; }

        /// <summary>
        /// Defaults: one file takes the whole progress bar (100), must-write effects are enabled,
        /// and the temp paths are fixed for the life of the object.
        /// </summary>
        public AppData()
        {
            _zdlInfoList = new List<ZdlInfo>();
            _mustWriteList = new List<string>();
            _tmpFolderPath = Path.GetTempPath() + "MS-50G_Effect_Manager";
            _datFolderPath = _tmpFolderPath + "\\" + @"ExtractDat";
            _datFolderName = "";
            _inputDeviceIndexArray = new List<int>();
            _outputDeviceIndexArray = new List<int>();
            _currentZDLDataStream = null;
            _currentZDLData = null;
            _fileHandle = 0;
            _currentZDLDataPoint = 0;
            _currentState = 0;
            _currentZDLIndex = 0;
            _progressPerZDL = 100;
            _currentMustWriteIndex = 0;
            _writingMustEffects = true;
            _retrySendCountCRCError = 0;
            _completeFlag = false;
            _deviceMode = 0;
            _connectedDeviceID = 0;
            _connectedDeviceVersion = 0;
            _respondenceErrorCode = 0;
        }

        /// <summary>
        /// dat file read
        /// </summary>
        /// <param name="notFoundEffectList">Effectらしい文字列が発見できなかった場合のリストを返す</param>
        public int LoadDat(List<String> notFoundEffectList)
        {
            // Return codes: 0 all entries loaded; 2 no matching .dat file beside the executable; 3
            // extraction failed; 4 extractDat.zdl missing; 5 catalogue not readable as XML or
            // without a root; 6 catalogue loaded but some listed files missing. completeFlag
            // chooses between 0 and 6.
            bool completeFlag = true;

            // Removes any earlier extraction, so files left from a previous archive cannot pass
            // the existence checks below.
            DeleteDatFolder();

            string[] fileNames = System.IO.Directory.GetFiles(Application.StartupPath);
            string fileFullPath = "";
            int i;

            // Takes the first file in the startup folder whose name contains the pattern, ignoring
            // case. For example, MS-50G_Effect_Manager12_3.dat matches and sets _datFolderName to
            // MS-50G_Effect_Manager12_3.
            for (i = 0; i < fileNames.Length; ++i)
            {
                var datFileNameStr = System.IO.Path.GetFileName(fileNames[i]);
                if (System.Text.RegularExpressions.Regex.IsMatch(datFileNameStr, @"MS-50G_Effect_Manager\d+_\d\.dat",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase) == true)
                {
                    fileFullPath = fileNames[i];
                    var filename = System.IO.Path.GetFileNameWithoutExtension(datFileNameStr);
                    _datFolderName = filename;
                    break;
                }
            }

            // When no file matched, fileFullPath stays empty and the method returns 2.
            if ((String.Equals(fileFullPath, "") == false) && (File.Exists(fileFullPath) == true))
            {
                ZipFile zipFile;
                try
                {
                    // The archive is opened with a fixed password and extracted whole. Any
                    // exception while reading or extracting maps to 3.
                    using (zipFile = ZipFile.Read(fileFullPath))
                    {
                        zipFile.Password = @"#LQ+%gm$-B+z}.DZ";
                        zipFile.ExtractAll(_datFolderPath);
                    }
                }
                catch (Exception)
                {
                    return 3;
                }

                // The archive must contain a folder named after the .dat file, holding the
                // catalogue and the effect files it lists.
                String extractFilePath = _datFolderPath + @"\" + _datFolderName + @"\" + @"extractDat.zdl";
                if (File.Exists(extractFilePath) == false) { return 4; }
                XmlDocument xDoc = new XmlDocument();
                try
                {
                    xDoc.Load(extractFilePath);
                }
                catch (XmlException)
                {
                    return 5;
                }
                XmlElement xRoot = xDoc.DocumentElement;
                if (xRoot == null) { return 5; }
                XmlNodeList xEffects = xRoot.ChildNodes;
                String xDispName, xFileName;

                bool defaultFlag, mustWriteFlag;

                // Only root children named AppEffects count as entries. Each is read from its
                // DisplayName, FileName, Default and MustWrite children.
                foreach (XmlElement xEffect in xEffects)
                {
                    if (string.Equals(xEffect.Name, @"AppEffects") == true)
                    {
                        xDispName = "";
                        xFileName = "";
                        // Flags reset for each entry. A Default or MustWrite text other than
                        // exactly YES or NO leaves the flag false.
                        defaultFlag = false;
                        mustWriteFlag = false;
                        foreach (XmlElement xData in xEffect.ChildNodes)
                        {
                            if (String.Equals(xData.Name, @"DisplayName") == true)
                            {
                                xDispName = xData.InnerText;
                            }
                            else if (String.Equals(xData.Name, @"FileName") == true)
                            {
                                xFileName = xData.InnerText;
                            }
                            else if (String.Equals(xData.Name, @"Default") == true)
                            {
                                if (String.Equals(xData.InnerText, @"YES"))
                                {
                                    defaultFlag = true;
                                }
                                else if (String.Equals(xData.InnerText, @"NO"))
                                {
                                    defaultFlag = false;
                                }
                            }
                            else if (String.Equals(xData.Name, @"MustWrite") == true)
                            {
                                if (String.Equals(xData.InnerText, @"YES"))
                                {
                                    mustWriteFlag = true;
                                }
                                else if (string.Equals(xData.InnerText, @"NO"))
                                {
                                    mustWriteFlag = false;
                                }
                            }
                        }

                        // Entries lacking a display name or a file name are skipped without
                        // affecting the return code.
                        if ((String.Equals(xDispName, @"") == false)
                            && (String.Equals(xFileName, @"") == false))
                        {
                            // The display name goes into the caller's list when one is given, and
                            // the result becomes 6.
                            if (File.Exists(_datFolderPath + @"\" + _datFolderName + @"\" + xFileName) == false)
                            {//ファイル名からファイルが見つからない場合は処理を継続
                                if (notFoundEffectList != null) { notFoundEffectList.Add(xDispName); }
                                completeFlag = false;
                            }
                            else
                            {
                                // Must-write entries keep only their file name; their display name
                                // and Default flag are dropped, and they are not counted by
                                // ZdlCount. Entries are appended to whatever the lists already
                                // hold.
                                if (mustWriteFlag == true)
                                {
                                    _mustWriteList.Add(xFileName);
                                }
                                else
                                {
                                    AddZDLInfoList(xDispName, xFileName, defaultFlag);
                                }
                            }
                        }
                    }
                }
                if (completeFlag == true) { return 0; }
                return 6;
            }
            return 2;
        }

        /// <summary>
        /// Index accessors return null or false past the end rather than throwing.
        /// </summary>
        public string DisplayName(int index)
        {
            if (_zdlInfoList.Count <= index) { return null; }
            return _zdlInfoList[index].displayName;
        }
        public string FileName(int index)
        {
            if (_zdlInfoList.Count <= index) { return null; }
            return _zdlInfoList[index].fileName;
        }
        public bool IsDefault(int index)
        {
            if (_zdlInfoList.Count <= index) { return false; }
            return _zdlInfoList[index].isDefault;
        }
        public bool LastSelected(int index)
        {
            if (_zdlInfoList.Count <= index) { return false; }
            return _zdlInfoList[index].lastSelected;
        }
        public int ZdlCount() { return _zdlInfoList.Count; }

        /// <summary>
        /// Opens the selectable file at index for chunked reading and resets the offset, returning
        /// 1 when opened and 6 when the file is missing. An out-of-range index makes FileName
        /// return null, so the path ends at the folder, File.Exists reports false, and the result
        /// is 6. Call CloseZDLFile before opening another file, since these fields are simply
        /// overwritten.
        /// </summary>
        public int OpenZDLFile(int index)
        {
            String fileName = this.FileName(index);
            String filePath = _datFolderPath + @"\" + _datFolderName + @"\" + fileName;
            if (File.Exists(filePath) == false) { return 6; }
            FileStream stream = new FileStream(filePath, FileMode.Open);
            _currentZDLDataStream = stream;
            _currentZDLData = new BinaryReader(stream);
            _currentZDLDataPoint = 0;
            return 1;
        }

        /// <summary>
        /// Works like OpenZDLFile but indexes _mustWriteList, with no range check, so the index
        /// must lie within MustWriteList.
        /// </summary>
        public int OpenMustWriteFile(int index)
        {
            String fileName = _mustWriteList[index];
            String filePath = _datFolderPath + @"\" + _datFolderName + @"\" + fileName;
            if (File.Exists(filePath) == false) { return 6; }
            FileStream stream = new FileStream(filePath, FileMode.Open);
            _currentZDLDataStream = stream;
            _currentZDLData = new BinaryReader(stream);
            _currentZDLDataPoint = 0;
            return 1;
        }

        /// <summary>
        /// Can be called when nothing is open; the null checks skip the closes.
        /// </summary>
        public void CloseZDLFile()
        {
            if (_currentZDLData != null) { _currentZDLData.Close(); }
            if (_currentZDLDataStream != null) { _currentZDLDataStream.Close(); }
            _currentZDLData = null;
            _currentZDLDataStream = null;
            _currentZDLDataPoint = 0;
        }

        /// <summary>
        /// CurrentZDLのデータを取り出す
        /// </summary>
        /// <param name="length">取り出す長さ</param>
        public byte[] GetCurrentZDLData(int length)
        {
            // Returns null when no file is open.
            if (_currentZDLData == null) { return null; }
            long lengthL = length;
            long outputLength;
            // Clamps the request to the bytes left after _currentZDLDataPoint. With a 300-byte
            // file, offset 256 and length 128, 256+128 is not below 300, so 44 bytes are read.
            // ReadBytes reads from the reader's own position, so the caller must advance the
            // offset by the bytes consumed to keep the two in step.
            if ((_currentZDLDataPoint + lengthL) < _currentZDLDataStream.Length)
            {
                outputLength = lengthL;
            }
            else
            {
                outputLength = _currentZDLDataStream.Length - _currentZDLDataPoint;
            }
            return _currentZDLData.ReadBytes((int)outputLength);
        }

        /// <summary>
        /// CurrentZDLのデータポイントをlengthだけ動かす
        /// </summary>
        /// <param name="length">レングス</param>
        public void AddCurrentZDLDataPoint(int length)
        {
            // Moves only the tracked offset; the stream position is left alone. The call is
            // ignored when no file is open.
            if (_currentZDLData != null)
            {
                _currentZDLDataPoint += length;
            }
        }

        /// <summary>
        /// CurrentZDLのデータが最後までいったか
        /// </summary>
        public bool IsZDLDataEnd()
        {
            // Reports true when no file is open, so a read loop ends at once.
            if (_currentZDLData == null) { return true; }
            return _currentZDLDataPoint >= _currentZDLDataStream.Length;
        }

        /// <summary>
        /// Device index lists are filled by callers and emptied together by RemoveAllDeviceIndex.
        /// </summary>
        public void AddInputDeviceIndex(int deviceIndex)
        {
            _inputDeviceIndexArray.Add(deviceIndex);
        }

        public void AddOutputDeviceIndex(int deviceIndex)
        {
            _outputDeviceIndexArray.Add(deviceIndex);
        }

        public void RemoveAllDeviceIndex()
        {
            _inputDeviceIndexArray.Clear();
            _outputDeviceIndexArray.Clear();
        }

        /// <summary>
        /// 取得するIndex
        /// </summary>
        /// <param name="index">取得したいIndex</param>
        public int InputDeviceIndex(int index)
        {
            // Returns -1 for an index past the end.
            if (_inputDeviceIndexArray.Count <= index) { return -1; }
            return _inputDeviceIndexArray[index];
        }
        public int OutputDeviceIndex(int index)
        {
            if (_outputDeviceIndexArray.Count <= index) { return -1; }
            return _outputDeviceIndexArray[index];
        }

        /// <summary>
        /// 各ZDLのプログレスの割合を計算
        /// </summary>
        public void CalcProgressPerZDL(int writeZDLNum)
        {
            // A count of zero leaves the previous value and avoids dividing by zero; 4 files give
            // 25.0 each.
            if (writeZDLNum == 0) { return; }
            _progressPerZDL = 100.0 / writeZDLNum;
        }

        /// <summary>
        /// ZDLファイルのサイズを返す
        /// </summary>
        /// <param name="sectorSize">セクタサイズ</param>
        public long ZdlSize(int index, int sectorSize)
        {
            long sectorSizeL, size;
            //キャストしておかないと達する場合がある
            String fileName = this.FileName(index);
            String filePath = _datFolderPath + @"\" + _datFolderName + @"\" + fileName;
            System.IO.FileInfo file = new System.IO.FileInfo(filePath);
            // Rounds the length up to whole sectors. For 1000 bytes with 512-byte sectors,
            // 1000/512*512 = 512, plus one sector for the 488-byte remainder, gives 1024. A sector
            // size of 0 returns the raw length.
            if (sectorSize == 0) { return file.Length; }
            sectorSizeL = sectorSize;
            size = file.Length / sectorSizeL * sectorSizeL;
            if ((file.Length % sectorSizeL) != 0) { size += sectorSizeL; }
            return size;
        }

        /// <summary>
        /// Sums the same sector-rounded sizes over every must-write file. Files of 100 and 600
        /// bytes with 512-byte sectors give 512 + 1024 = 1536.
        /// </summary>
        public long TotalMustWriteSize(int sectorSize)
        {
            long totalSize = 0;
            long sectorSizeL;
            foreach (String fileName in _mustWriteList)
            {
                String filePath = _datFolderPath + @"\" + _datFolderName + @"\" + fileName;
                System.IO.FileInfo file = new System.IO.FileInfo(filePath);
                if (sectorSize == 0) { totalSize += file.Length; continue; }
                sectorSizeL = sectorSize;
                totalSize += file.Length / sectorSizeL * sectorSizeL;
                if ((file.Length % sectorSizeL) != 0) { totalSize += sectorSizeL; }
            }
            return totalSize;
        }

        /// <summary>
        /// Applies the saved selection to the list already loaded, so LoadDat must run first.
        /// Returns false when the file is absent or not valid XML, and true otherwise, even if no
        /// name matched.
        /// </summary>
        public bool ReadLastSelectedInfo()
        {
            String path = LastSelectedInfoFilePath();
            //存在しないとき
            if (File.Exists(path) == false) { return false; }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path);
            }
            catch (XmlException)
            {
                return false;
            }
            XmlElement root = doc.DocumentElement;
            if (root == null) { return false; }
            XmlNodeList recipeItems = root.ChildNodes;
            // Each root child's first DisplayName is matched against the selectable entries, and
            // only the first matching entry takes the saved state. Any LastSelectedState text
            // other than "true" clears it, and entries missing from the file keep false.
            foreach (XmlElement recipeRoot in recipeItems)
            {
                XmlNodeList nodeList = recipeRoot.GetElementsByTagName("DisplayName");
                if (nodeList.Count == 0) { continue; }
                var name = nodeList.Item(0).InnerText;
                for (int i = 0; i < ZdlCount(); ++i)
                {
                    if (String.Equals(name, this.DisplayName(i)) == false) { continue; }
                    XmlNodeList lastSelectedNodeList = recipeRoot.GetElementsByTagName("LastSelectedState");
                    if (lastSelectedNodeList.Count == 0) { break; }
                    var state = lastSelectedNodeList.Item(0).InnerText;
                    bool selectedState = false;
                    if (String.Equals(state, @"true")) { selectedState = true; }
                    else if (String.Equals(state, @"false")) { selectedState = false; }
                    SetLastSelected(i, selectedState);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites LastSelected.xml from scratch in the layout ReadLastSelectedInfo reads: a
        /// LastSelected root with one Recipe per item, each holding DisplayName and
        /// LastSelectedState. A null list writes nothing and leaves any existing file in place.
        /// </summary>
        public void WriteLastSelectedInfo(List<LastSelected> datas)
        {
            if (datas == null) { return; }
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            String rootElementStr = "LastSelected";
            XmlElement root = doc.CreateElement(rootElementStr);
            doc.AppendChild(xmldecl);
            doc.AppendChild(root);

            String recipeStr = "Recipe";
            String displayNameStr = "DisplayName";
            String selectedStateStr = "LastSelectedState";
            XmlElement recipeItem;
            XmlElement displayNameItem;
            XmlElement selectedStateItem;
            foreach (LastSelected data in datas)
            {
                displayNameItem = doc.CreateElement(displayNameStr);
                selectedStateItem = doc.CreateElement(selectedStateStr);
                displayNameItem.InnerText = data.displayName;
                if (data.selectedState == true) { selectedStateItem.InnerText = @"true"; }
                else { selectedStateItem.InnerText = @"false"; }
                recipeItem = doc.CreateElement(recipeStr);
                recipeItem.AppendChild(displayNameItem);
                recipeItem.AppendChild(selectedStateItem);
                root.AppendChild(recipeItem);
            }

            String writeFilePath = LastSelectedInfoFilePath();
            doc.Save(writeFilePath);
        }

        /// <summary>
        /// Removes the extracted data recursively; LastSelected.xml in the parent temp folder is
        /// kept.
        /// </summary>
        public void DeleteDatFolder() {
            if (Directory.Exists(_datFolderPath) == true)
            {
                Directory.Delete(_datFolderPath, true);
            }
        }

#region IDisposable Support
        /// <summary>
        /// Releases nothing; an open file is closed only through CloseZDLFile.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// リソースを破棄する
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
#endregion

    }
}
