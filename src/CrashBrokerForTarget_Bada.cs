/*
 * Gathers crash logs from a connected device into a per-model folder under the user's roaming
 * application data, zips that folder and reports the end of the run through two events. The
 * constructor empties and recreates the folder. StartCrashBroker then moves a dump file from the
 * INTSYS volume, reads a list of app crash folders from a temp file fetched from the OSP or EXTSYS
 * volume, queues two expected files per folder and starts a listing of each folder.
 * Callback_ListFiles records the sizes the device reports and, once the shared counter
 * _listFolderCnt falls to zero, starts the copies. Callback_TransferToPC counts the outcomes, and
 * after the last one it zips the folder, raises OnTransferPC_Finished and deletes the copied files
 * from the device; GetCrashLogList hands out the zip paths.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

using Kies.Interface.Device;
using Kies.Interface.DeviceDataService;
using Kies.Common.Util;
using Kies.Interface.MainUI;

namespace Kies.Plugin.CrashBroker
{
    /// <summary>
    /// Holds the state of a run for one device helper. None of its lists or counters is reset after
    /// construction, so everything StartCrashBroker counts adds to what is already there on the
    /// same instance.
    /// </summary>
    public class CrashBrokerForTarget_Bada  : ICrashBrokerForTarget
    {
        /// <summary>
        /// Zip archives are written directly under this root, beside the per-model subfolder rather
        /// than inside it. A zip is therefore not part of its own contents and survives the
        /// deletion of the subfolder in RunCrashCompress.
        /// </summary>
        public string PATH_PC = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quavilor\\Kies\\CrashBrokerLogs";
        
        /// <summary>
        /// Matched against the volume name after ToUpper, so a different case still matches; the
        /// two names below are compared exactly.
        /// </summary>
        private const string _displayNameDevice = "INTSYS";
        private const string _displayNameAppInt = "OSP";
        private const string _displayNameAppExt = "EXTSYS";

        /// <summary>
        /// Assigned in the constructor; StartCrashBroker returns early when it is still null.
        /// </summary>
        private IDeviceHelper _deviceHelper = null;
        /// <summary>
        /// Set only when StartCrashBroker meets the INTSYS volume; until then GetLogFromTarget does
        /// nothing.
        /// </summary>
        private IDeviceConnectionInfo _conInfo = null;
        /// <summary>
        /// Holds crash files queued from the crash list whose size is not yet known; a FILE_INFO
        /// report moves the matching entry to _transferFiles.
        /// </summary>
        private List<TransferFile> _listedFiles = null;
        /// <summary>
        /// Holds files with a known, non-zero size; its Count is the number of transfer completions
        /// that Callback_TransferToPC waits for.
        /// </summary>
        private List<TransferFile> _transferFiles = null;
        /// <summary>
        /// Holds the zip paths made by RunCrashCompress. GetCrashLogList passes out this list
        /// object itself, and a failed zip clears it.
        /// </summary>
        private List<String> _logFiles = null;

        /// <summary>
        /// Set when the device dump was moved into the folder; it adds one to GetLogCountFromTarget
        /// and makes the paths with nothing to copy still zip the folder.
        /// </summary>
        private bool _transferDeviceCrash = false;
        /// <summary>
        /// Holds the number of pending folder listings plus the one count StartCrashBroker keeps
        /// for itself.
        /// </summary>
        private int _listFolderCnt = 0;
        /// <summary>
        /// Counts transfers that completed without error; GetLogCountFromTarget reports it.
        /// </summary>
        private int _transferFileCnt = 0;
        /// <summary>
        /// Counts transfers that completed with an error; together with _transferFileCnt it decides
        /// when the copying is finished.
        /// </summary>
        private int _transferFailCnt = 0;
        /// <summary>
        /// The constructor replaces this with PATH_PC plus the sanitized model name, so a model
        /// named "A:B" gets the folder ...\CrashBrokerLogs\A_B.
        /// </summary>
        public string _CrashLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quavilor\\Kies\\CrashBrokerLogs";

        /// <summary>
        /// This is a value type, so a list element read into a local is a copy. Callback_ListFiles
        /// sets the size on that copy and then adds the copy to _transferFiles.
        /// </summary>
        private struct TransferFile
        {
            public IDeviceConnectionInfo conInfo;
            public string sourcePath;
            public string targetPath;
            /// <summary>
            /// Stays 0 until a FILE_INFO report with a positive size matches the source path.
            /// </summary>
            public ulong fileSize;
        }

      

        /// <summary>
        /// The constructor deletes any folder left by an earlier instance for the same model and
        /// starts with it empty. Exceptions are logged and swallowed. A null deviceHelper makes the
        /// model-name lookup throw after the field has been set to null, so StartCrashBroker later
        /// returns early.
        /// </summary>
        public CrashBrokerForTarget_Bada(IDeviceHelper deviceHelper)
        {
            try
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Creator(+)"));

                if (_transferFiles == null)
                {
                    _transferFiles = new List<TransferFile>();
                }

                if (_listedFiles == null)
                {
                    _listedFiles = new List<TransferFile>();
                }

                if (_logFiles == null)
                {
                    _logFiles = new List<string>();
                }

                _deviceHelper = deviceHelper;

                // The model name is sanitized because it becomes a directory name on the PC.
                _CrashLogFilePath = PATH_PC + "\\" + ToFileNamePart(_deviceHelper.Device.ModelName);

                // The folder is deleted recursively before it is created, so old logs never mix
                // into the next zip.
                if (Directory.Exists(_CrashLogFilePath) == true)
                {
                    Directory.Delete(_CrashLogFilePath, true);
                }
                Directory.CreateDirectory(_CrashLogFilePath);

                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Creator Make Directory : {0}", _CrashLogFilePath));
            }
            catch (Exception e)
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Creator : Error => {0}", e.Message));
            }
            
            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Creator(-)"));
        }

        /// <summary>
        /// Replaces each character Windows forbids in file names with '_', so "A/B:C" becomes
        /// "A_B_C". A name made only of dots, such as "..", becomes "__" so it cannot point at a
        /// parent folder. A null or empty name is returned unchanged.
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            if (name.Trim('.').Length == 0)
            {
                name = name.Replace('.', '_');
            }
            return name;
        }

        /// <summary>
        /// Serves as the callback of ListAllFiles for every crash folder. StartCrashBroker also
        /// calls it once with a COMPLETE info it builds itself to release its own count. FILE_INFO
        /// reports fill in sizes and COMPLETE reports count down. It returns false while listings
        /// are still pending or after an exception.
        /// </summary>
        private bool Callback_ListFiles(CallbackInfo info)
        {
            try
            {
                if (info != null)
                {
                    if (info.Status == CallStatus.COMPLETE)
                    {
                        if (_deviceHelper != null)
                        {
                            // Each listing of a crash folder decrements this counter, and so does
                            // the end of StartCrashBroker, which holds one count of its own.
                            // Transfers start only when the last pending count is gone, so every
                            // listed file has had its size recorded before any copy begins.
                            _listFolderCnt--;

                            // The copies are written into this folder, and RunCrashCompress or
                            // StartCrashBroker may already have removed it, so it is created again
                            // if it is missing.
                            if (!Directory.Exists(_CrashLogFilePath))
                            {
                                Directory.CreateDirectory(_CrashLogFilePath);
                            }
                            // For example, with two crash folders StartCrashBroker raises the
                            // counter to 1 + 2 = 3. Two folder completions bring it to 2 and then
                            // 1, and the call StartCrashBroker makes itself brings it to 0, in
                            // whichever order these arrive. Only the call that reaches 0 goes past
                            // this check.
                            if (_listFolderCnt > 0)
                            {
                                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_List : There is no File"));
                                return false;
                            }

                            lock (_transferFiles)
                            {
                                for (int i = 0; i < _transferFiles.Count; i++)
                                {
                                    TransferFile transferFile = _transferFiles[i];
                                    // Files the phone never reported, or reported empty, stay
                                    // in _listedFiles and are never copied.
                                    if (transferFile.fileSize > 0)
                                    {
                                        // Each transfer reports back through
                                        // Callback_TransferToPC, which compares its completion
                                        // count with _transferFiles.Count.
                                        _deviceHelper.TransferToPC(
                                            transferFile.conInfo,
                                            transferFile.sourcePath,
                                            transferFile.fileSize,
                                            transferFile.targetPath,
                                            Callback_TransferToPC,
                                            false);
                                        THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_List : Listing Complete and start Transfer"));
                                    }
                                }
                            }

                            // No listed file was found to copy, so Callback_TransferToPC will never
                            // run. The dump alone, if any, is zipped and reported now.
                            if ((_transferFiles.Count == 0) && (OnTransferPC_Finished != null))
                            {
                                if (_transferDeviceCrash == true)
                                {
                                    RunCrashCompress();
                                }
                                OnTransferPC_Finished(this);
                            }

                        }
                    }
                    else if (info.Status == CallStatus.FILE_INFO)
                    {
                        // A report with no file info or a size of zero is ignored, so its listed
                        // entry never becomes a transfer.
                        if ((info.FileInfo != null) && (info.FileInfo.Size > 0))
                        {
                            for (int i = 0; i < _listedFiles.Count; i++)
                            {
                                TransferFile listedFile = _listedFiles[i];
                                // The path the device reports has its leading backslashes trimmed
                                // and is matched case-insensitively as a substring of the queued
                                // source path. For example, "\badaApp\pkg\sub\crashinfo.txt"
                                // matches "badaApp\pkg\sub\crashinfo.txt".
                                if (listedFile.sourcePath.ToLower().Contains(info.FileInfo.Path.TrimStart('\\').ToLower()))
                                {
                                    listedFile.fileSize = info.FileInfo.Size;
                                    _transferFiles.Add(listedFile);
                                    // Removing the entry and then breaking keeps the loop index
                                    // valid and moves at most one entry per report.
                                    _listedFiles.RemoveAt(i);
                                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_List : Find file path is {0}", listedFile.sourcePath));
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other status is only logged; the folder counter is not decremented.
                        THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_List Listing error"));
                    }
                }
            }
            catch (Exception e)
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_List : error => {0}", e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts each COMPLETE as a success or a failure according to its Error. Once the two
        /// counts together reach the number of queued transfers, it zips, raises
        /// OnTransferPC_Finished and asks the device to delete every queued source. For example,
        /// with three transfers, two successes and one failure give 2 + 1 &gt;= 3, and the run
        /// finishes. PROGRESS reports are forwarded to OnTransferPC_ProgressChanged.
        /// </summary>
        private bool Callback_TransferToPC(CallbackInfo info)
        {
            try
            {
                if (info != null)
                {
                    if (info.Status == CallStatus.COMPLETE)
                    {
                        if (info.Error == CallError.NONE)
                        {
                            _transferFileCnt++;
                        }
                        else
                        {
                            _transferFailCnt++;
                        }

                        // The finishing step also needs a subscriber to OnTransferPC_Finished;
                        // without one the folder is neither zipped nor deleted from the device.
                        if ((_transferFiles != null) && (_transferFileCnt + _transferFailCnt >= _transferFiles.Count) && (OnTransferPC_Finished != null))
                        {
                            RunCrashCompress();

                            OnTransferPC_Finished(this);


                            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_Trans : Delete Device File Start"));

                            // The device files are deleted only after the handlers of
                            // OnTransferPC_Finished have returned.
                            foreach (TransferFile transferFile in _transferFiles)
                            {
                                _deviceHelper.Delete(transferFile.conInfo, transferFile.sourcePath, null, null);
                                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_Trans : {0} file deleted", transferFile.sourcePath));
                            }
                        }
                    }
                    else if (info.Status == CallStatus.PROGRESS)
                    {
                        // Only reports that carry file info are forwarded, with the device path
                        // and info.Current.
                        if ((OnTransferPC_ProgressChanged != null) && (info.FileInfo != null))
                        {
                            OnTransferPC_ProgressChanged(this, info.FileInfo.Path, info.Current);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> Callback_Trans : error => {0}", e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zips the top-level files of the per-model folder into PATH_PC and then deletes the
        /// folder in finally, whether the zip succeeded or not. It returns true in every case, so a
        /// failure shows only as an empty _logFiles.
        /// </summary>
        public bool RunCrashCompress()
        {
            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada>RunCrashCompress(+)"));
            FastZip fastZip = new FastZip();

            string firmwareVer = _deviceHelper.Device.FirmwareVersion;
            
            // Only the part before the first '/' of the firmware version is kept, so "X1/Y2/Z3"
            // becomes "X1".
            if (firmwareVer.Contains('/'))
            {
                firmwareVer = firmwareVer.Split('/')[0];
            }
            // The fields of the zip name are separated by '#'; the model and firmware parts are
            // sanitized, and the timestamp is in yyyyMMddHHmmss form, which keeps names from runs
            // made at different seconds apart.
            string zipPath = string.Format(@"{0}\bada#crashlog#NULL#{1}#{2}#11111111111111111111111111111111#{3}.zip", PATH_PC, ToFileNamePart(_deviceHelper.Device.ModelName), ToFileNamePart(firmwareVer), DateTime.Now.ToString("yyyyMMddHHmmss"));

            try
            {
                // SharpZipLib's FastZip.CreateZip is called here with recurse false and no file
                // filter, so subfolders are left out of the zip.
                fastZip.CreateZip(zipPath, _CrashLogFilePath, false, null);
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada>RunCrashCompress Zip => fastZip : {0} - path : {1}", zipPath, _CrashLogFilePath));
                _logFiles.Add(zipPath);
            }
            catch (Exception e)
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada>RunCrashCompress Zip : Error => {0}", e.Message));

                // This drops the paths of zips made earlier by this instance as well, not only the
                // failed one.
                _logFiles.Clear();
            }
            finally
            {
                // The folder is removed in finally whether or not the zip succeeded.
                Directory.Delete(_CrashLogFilePath, true);
            }

            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada>RunCrashCompress(-)"));
            return true;
        }

        /// <summary>
        /// Returns the successful copies plus one if the dump was moved; for example, four
        /// successes, one failure and a moved dump give 5.
        /// </summary>
        public int GetLogCountFromTarget()
        {
            return _transferFileCnt + (_transferDeviceCrash == true ? 1 : 0);
        }
        /// <summary>
        /// Lists pathLog on the INTSYS connection found by StartCrashBroker. It silently does
        /// nothing if the path is empty or no INTSYS volume has been seen. If ListFile throws, the
        /// caller's callback gets a COMPLETE with FAIL so it is not left waiting.
        /// </summary>
        public void GetLogFromTarget(string pathLog, ExecCallback callback) //Receive logs from the device.
        {
            if (!string.IsNullOrEmpty(pathLog))
            {
                if ((_deviceHelper != null) && (_conInfo != null))
                {
                    try
                    {
                        _deviceHelper.ListFile(_conInfo, pathLog, callback);
                    }
                    catch (Exception e)
                    {
                        THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> GetLogFromTarget : error => {0}", e.Message));
                        callback(new CallbackInfo { Status = CallStatus.COMPLETE, Error = CallError.FAIL });
                    }
                }
            }
        }

        /// <summary>
        /// Starts a run: reads four path and file values from the device profile, walks the
        /// non-browsable volumes and queues every crash folder it finds. It then finishes at once
        /// if nothing was queued, or releases its own count. Any exception ends the run after
        /// logging, without raising OnTransferPC_Finished.
        /// </summary>
        public void StartCrashBroker()
        {
            try
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker(+)"));

                if (_deviceHelper == null)
                {
                    if (Directory.Exists(_CrashLogFilePath) == true)
                    {
                        Directory.Delete(_CrashLogFilePath, true);
                    }
                    return;
                }

                string devicePath = string.Empty;
                string deviceFile = string.Empty;

                // The profile value is split on ':' and the part after it becomes a rooted device
                // path. For example, "X:/a/b/" becomes "X:\a\b\", then "\a\b".
                string tempPath = _deviceHelper.Device.GetPropertyValueFromProfile("Device", 62);

                if (!string.IsNullOrEmpty(tempPath))
                {
                    tempPath = tempPath.Replace('/', '\\');

                    string[] tmpDevDirInfo = tempPath.Split(':');
                    devicePath = @"\" + tmpDevDirInfo[1].TrimStart('\\').TrimEnd('\\');
                    deviceFile = _deviceHelper.Device.GetPropertyValueFromProfile("Device", 63);
                }

                string intsysTempPath = string.Empty;

                string appTempPath = string.Empty;
                string appTempFile = string.Empty;

                string applogTempPath = _deviceHelper.Device.GetPropertyValueFromProfile("Device", 64);

                if (!string.IsNullOrEmpty(applogTempPath))
                {
                    applogTempPath = applogTempPath.Replace('/', '\\');

                    string[] tmpAppLogDirInfo = applogTempPath.Split(':');
                    appTempPath = @"\" + tmpAppLogDirInfo[1].TrimStart('\\').TrimEnd('\\');
                    appTempFile = _deviceHelper.Device.GetPropertyValueFromProfile("Device", 65);
                }

                string appLocalPath = string.Empty;
                // One Random serves the whole run. Its 0 to 9999 value is printed with four
                // digits, so 42 gives "0042", and it ties a folder's crashinfo and stackframe
                // copies to the same suffix.
                Random random = new Random();

                // This run holds one count of its own until every volume's crash folders are
                // counted, so listings that complete earlier cannot start the transfers too soon.
                _listFolderCnt++;
                foreach (IDeviceConnectionInfo con in _deviceHelper.Device.DeviceConnectionList)
                {
                    // Only connections that cannot be browsed are examined; the others are
                    // skipped.
                    if (!con.CanBeBrowsed)
                    {
                        if (con.DisplayVolumeName.ToUpper() == _displayNameDevice)
                        {
                            _conInfo = con;
                            // The returned string is used as a path on the PC: it is checked with
                            // File.Exists and moved into the log folder.
                            intsysTempPath = _deviceHelper.IsExistFileInDevice(con, devicePath.TrimStart('\\'), deviceFile, false, true);
                            
                            
                            if (!string.IsNullOrEmpty(intsysTempPath))
                            {
                                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : IntSysTempPath is {0}", intsysTempPath));

                                string filePc = _CrashLogFilePath + "\\" + ToFileNamePart(deviceFile);

                                // File.Move throws when the destination already exists, so any
                                // earlier copy is removed first.
                                if (File.Exists(filePc))
                                {
                                    File.Delete(filePc);
                                }

                                if (File.Exists(intsysTempPath) == true)
                                {
                                    File.Move(intsysTempPath, filePc);
                                    _transferDeviceCrash = true;
                                }

                                string delDevicePath = devicePath.TrimEnd('\\') + "\\" + deviceFile;
                                // The device copy is deleted whenever a local path came back, even
                                // if the local file was missing and nothing was moved.
                                _deviceHelper.Delete(con, delDevicePath, null, null);
                            }
                            else
                            {
                                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : IntSysTempPath is not exist"));
                            }
                        }
                        else if (con.DisplayVolumeName == _displayNameAppInt)
                        {
                            // appLocalPath is shared by the OSP and EXTSYS branches. The first
                            // volume that yields the temp file fetches it, and a later volume
                            // reads the same local file with its own parsing rules.
                            if (string.IsNullOrEmpty(appLocalPath))
                            {
                                appLocalPath = _deviceHelper.IsExistFileInDevice(con, appTempPath.TrimStart('\\'), appTempFile, false, true);
                                if (!string.IsNullOrEmpty(appLocalPath))
                                {
                                    string delDevicePath = appTempPath.TrimEnd('\\') + "\\" + appTempFile;

                                    _deviceHelper.Delete(con, delDevicePath, null, null);
                                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : AppTempPath is {0} at internal memory", appLocalPath));
                                }
                            }

                            if (!string.IsNullOrEmpty(appLocalPath) && File.Exists(appLocalPath) == true)
                            {
                                List<String> crashDirs = new List<String>();

                                StreamReader readFile = File.OpenText(appLocalPath);
                                string textRead = null;
                                while ((textRead = readFile.ReadLine()) != null)
                                {
                                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Bada> Read internal app Crash ==> {0}", textRead));

                                    // Each line is normalized and split. For example,
                                    // "/osp/dir/pkg/sub" gives the segments osp, dir, pkg and sub;
                                    // the device path becomes "dir\pkg\sub" and the package name
                                    // is "pkg". Lines with fewer than three segments, or with
                                    // another first segment, are skipped.
                                    textRead = textRead.Replace("/", "\\").TrimStart('\\').TrimEnd('\\');
                                    string[] segments = textRead.Split('\\');

                                    if (segments.Length >= 3)
                                    {
                                        // FirstName 'OSP'
                                        int appPkgIndex = 2;

                                        if (segments[0].ToUpper().Equals(_displayNameAppInt) == true)
                                        {
                                            textRead = string.Empty;
                                            for (int i = 1; i < segments.Length; i++)
                                            {
                                                textRead = textRead + segments[i] + "\\";
                                            }
                                            textRead = textRead.TrimEnd('\\');


                                            int rndNum = random.Next(0, 10000);

                                            string packageName = ToFileNamePart(segments[appPkgIndex]);

                                            TransferFile tmpTransferInfo1 = default(TransferFile);
                                            tmpTransferInfo1.conInfo = con;
                                            tmpTransferInfo1.sourcePath = textRead + "\\" + "crashinfo.txt";
                                            // This gives names such as
                                            // "pkg_crashinfo_<yyyyMMdd>_0042.txt" inside the
                                            // per-model folder.
                                            tmpTransferInfo1.targetPath = _CrashLogFilePath + "\\" + string.Format("{0}_crashinfo_{1}_{2:D4}.txt", packageName, DateTime.Now.ToString("yyyyMMdd"), rndNum);

                                            _listedFiles.Add(tmpTransferInfo1);

                                            TransferFile tmpTransferInfo2 = default(TransferFile);
                                            tmpTransferInfo2.conInfo = con;
                                            tmpTransferInfo2.sourcePath = textRead + "\\" + "stackframe.txt";
                                            tmpTransferInfo2.targetPath = _CrashLogFilePath + @"\\" + string.Format("{0}_stackframe_{1}_{2:D4}.txt", packageName, DateTime.Now.ToString("yyyyMMdd"), rndNum);

                                            _listedFiles.Add(tmpTransferInfo2);

                                            crashDirs.Add(textRead);

                                            // One count is added per crash folder, matching the
                                            // single ListAllFiles call made for it below.
                                            _listFolderCnt++;
                                        }
                                    }
                                }
                                readFile.Close();

                                // The listings start only after every line has been read, so this
                                // volume's counts are all in place before any of its callbacks
                                // arrive.
                                for (int i = 0; i < crashDirs.Count; i++)
                                {
                                    _deviceHelper.ListAllFiles(con, crashDirs[i], Callback_ListFiles);
                                }
                            }
                        }
                        else if (con.DisplayVolumeName == _displayNameAppExt)
                        {
                            if (string.IsNullOrEmpty(appLocalPath))
                            {
                                appLocalPath = _deviceHelper.IsExistFileInDevice(con, appTempPath, appTempFile, false, true);
                                if (!string.IsNullOrEmpty(appLocalPath))
                                {
                                    string delDevicePath = appTempPath.TrimEnd('\\') + "\\" + appTempFile;

                                    _deviceHelper.Delete(con, delDevicePath, null, null);
                                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : AppTempPath is {0} at external memory", appLocalPath));
                                }
                            }

                            if (!string.IsNullOrEmpty(appLocalPath) && File.Exists(appLocalPath) == true)
                            {
                                List<String> crashDirs = new List<String>();

                                StreamReader readFile = File.OpenText(appLocalPath);
                                string textRead = null;
                                while ((textRead = readFile.ReadLine()) != null)
                                {
                                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Bada> Read external app Crash ==> {0}", textRead));

                                    textRead = textRead.Replace("/", "\\").TrimStart('\\').TrimEnd('\\');
                                    string[] segments = textRead.Split('\\');

                                    // A line must start with mount and mmc. For example,
                                    // "/Mount/Mmc/a/b/pkg/sub" keeps the segments from index 4 on
                                    // and becomes "badaApp\pkg\sub", with "pkg" as the package
                                    // name; segments 2 and 3 are dropped.
                                    if (segments.Length >= 5)
                                    {
                                        int appPkgIndex = 4;

                                        if ((segments[0].ToUpper().Equals("MOUNT") == true) &&
                                            (segments[1].ToUpper().Equals("MMC") == true))
                                        {
                                            textRead = string.Empty;
                                            for (int i = 4; i < segments.Length; i++)
                                            {
                                                textRead = textRead + segments[i] + "\\";
                                            }
                                            textRead = @"badaApp\" + textRead.TrimEnd('\\');


                                            int rndNum = random.Next(0, 10000);

                                            string packageName = ToFileNamePart(segments[appPkgIndex]);

                                            TransferFile tmpTransferInfo1 = default(TransferFile);
                                            tmpTransferInfo1.conInfo = con;
                                            tmpTransferInfo1.sourcePath = textRead + "\\" + "crashinfo.txt";
                                            tmpTransferInfo1.targetPath = _CrashLogFilePath + "\\" + string.Format("{0}_crashinfo_{1}_{2:D4}.txt", packageName, DateTime.Now.ToString("yyyyMMdd"), rndNum);

                                            _listedFiles.Add(tmpTransferInfo1);

                                            TransferFile tmpTransferInfo2 = default(TransferFile);
                                            tmpTransferInfo2.conInfo = con;
                                            tmpTransferInfo2.sourcePath = textRead + "\\" + "stackframe.txt";
                                            tmpTransferInfo2.targetPath = _CrashLogFilePath + @"\\" + string.Format("{0}_stackframe_{1}_{2:D4}.txt", packageName, DateTime.Now.ToString("yyyyMMdd"), rndNum);

                                            _listedFiles.Add(tmpTransferInfo2);

                                            crashDirs.Add(textRead);

                                            _listFolderCnt++;
                                        }
                                    }
                                }
                                readFile.Close();

                                for (int i = 0; i < crashDirs.Count; i++)
                                {
                                    _deviceHelper.ListAllFiles(con, crashDirs[i], Callback_ListFiles);
                                }
                            }
                        }
                    }
                }

                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : _listFolderCnt is {0}", _listFolderCnt));

                // Nothing was queued, so no callback will arrive and the run ends here.
                if ((_listedFiles.Count == 0) && (_transferFiles.Count == 0))
                {
                    THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : Section area 1")); 
                    
                    if (OnTransferPC_Finished != null)
                    {
                        if (_transferDeviceCrash == true)
                        {
                            RunCrashCompress();
                        }

                        // If a dump was moved, RunCrashCompress has already removed the folder.
                        // This non-recursive Delete is therefore reached only when no dump was
                        // moved.
                        if (Directory.Exists(_CrashLogFilePath))
                        {
                            Directory.Delete(_CrashLogFilePath);
                            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : delete {0} and debug.txt exist is {1}", _CrashLogFilePath, _transferDeviceCrash));
                        }
                        else
                        {
                            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : _CrashLogFilePath is not exist", _CrashLogFilePath));
                        }
                        OnTransferPC_Finished(this);
                    }
                }
                else
                {
                    // The run's own count is released as a completed listing is, so the transfers
                    // start here if every folder's listing has already completed.
                    Callback_ListFiles(new CallbackInfo { Status = CallStatus.COMPLETE });
                }
            }
            catch (Exception e)
            {
                THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker : error => {0}", e.Message));
            }

            THNRLogger.OutputDebugString(string.Format("[jdoe]<Crash_Bada> StartCrashBroker(-)"));
        }

        /// <summary>
        /// Assigns the internal list itself to the caller's variable, so later additions, or a
        /// clear after a failed zip, show through the caller's reference.
        /// </summary>
        public void GetCrashLogList(ref List<string> logList)
        {
            logList = _logFiles;
        }

        /// <summary>
        /// Raised by whichever path ends the run: StartCrashBroker when nothing was queued,
        /// Callback_ListFiles when no sized file was found, or Callback_TransferToPC after the last
        /// transfer.
        /// </summary>
        public event CrashDataHandler OnTransferPC_Finished;
        /// <summary>
        /// Receives the device path and info.Current of each PROGRESS report from a transfer.
        /// </summary>
        public event CrashDataHandlerMore OnTransferPC_ProgressChanged;

    }
}
