// Stands in for the phone that the host program connects: a folder of this machine plays it.
// Each volume is a subfolder named by its DisplayVolumeName. phone.txt in the folder holds
// key=value lines: ModelName, FirmwareVersion, profile values as Section.Number (Device.62),
// Volumes (the volumes in the order the phone lists them, comma separated), Browsable (those
// of them that can be browsed) and AnswersAtOnce (yes: it answers each call before the call
// returns, as a phone answering on its own thread may).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Kies.Interface.Device;
using Kies.Interface.DeviceDataService;

namespace Stubs
{
    public class FolderPhone : IDeviceHelper, IDevice
    {
        private class Volume : IDeviceConnectionInfo
        {
            public bool CanBeBrowsed { get; set; }
            public string DisplayVolumeName { get; set; }
        }

        private readonly string _folder;
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly Queue<Action> _calls = new Queue<Action>();

        public FolderPhone(string folder)
        {
            _folder = folder;
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "phone.txt")))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    _settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            string[] browsable = Setting("Browsable").Split(',');
            DeviceConnectionList = Setting("Volumes").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => (IDeviceConnectionInfo)new Volume { DisplayVolumeName = name.Trim(), CanBeBrowsed = browsable.Contains(name.Trim()) })
                .ToList();
        }

        private string Setting(string key)
        {
            string value;
            return _settings.TryGetValue(key, out value) ? value : string.Empty;
        }

        public IDevice Device { get { return this; } }
        public string ModelName { get { return Setting("ModelName"); } }
        public string FirmwareVersion { get { return Setting("FirmwareVersion"); } }
        public List<IDeviceConnectionInfo> DeviceConnectionList { get; private set; }

        public string GetPropertyValueFromProfile(string section, int number)
        {
            return Setting(section + "." + number);
        }

        /// <summary>
        /// Carries out the queued calls in order, calls queued by their callbacks included, until
        /// none is left. Unless AnswersAtOnce is yes, the phone answers after the call has
        /// returned, never inside it.
        /// </summary>
        public void RunQueue()
        {
            while (_calls.Count > 0)
            {
                _calls.Dequeue()();
            }
        }

        private void Answer(Action call)
        {
            _calls.Enqueue(call);
            if (Setting("AnswersAtOnce") == "yes")
            {
                RunQueue();
            }
        }

        private string LocalPath(IDeviceConnectionInfo conInfo, string path)
        {
            return Path.Combine(_folder, conInfo.DisplayVolumeName, path.Replace('\\', '/').TrimStart('/'));
        }

        private string DevicePath(IDeviceConnectionInfo conInfo, string localPath)
        {
            return "\\" + localPath.Substring(LocalPath(conInfo, string.Empty).Length).Replace('/', '\\').TrimStart('\\');
        }

        public string IsExistFileInDevice(IDeviceConnectionInfo conInfo, string folder, string file, bool option1, bool option2)
        {
            string localPath = LocalPath(conInfo, folder + "\\" + file);
            if (!File.Exists(localPath))
            {
                return null;
            }
            string tempPath = Path.GetTempFileName();
            File.Copy(localPath, tempPath, true);
            return tempPath;
        }

        public void ListAllFiles(IDeviceConnectionInfo conInfo, string folder, ExecCallback callback)
        {
            string localPath = LocalPath(conInfo, folder);
            Answer(() => Report(conInfo, Directory.Exists(localPath) ? Directory.GetFiles(localPath, "*", SearchOption.AllDirectories) : null, callback));
        }

        public void ListFile(IDeviceConnectionInfo conInfo, string path, ExecCallback callback)
        {
            string localPath = LocalPath(conInfo, path);
            Answer(() => Report(conInfo, File.Exists(localPath) ? new[] { localPath } : null, callback));
        }

        /// <summary>
        /// Reports each file as FILE_INFO with its path on the volume and its size, then COMPLETE;
        /// no files (null) gives COMPLETE with the failure error.
        /// </summary>
        private void Report(IDeviceConnectionInfo conInfo, string[] localPaths, ExecCallback callback)
        {
            foreach (string localPath in localPaths ?? new string[0])
            {
                callback(new CallbackInfo
                {
                    Status = CallStatus.FILE_INFO,
                    FileInfo = new DeviceFileInfo { Path = DevicePath(conInfo, localPath), Size = (ulong)new FileInfo(localPath).Length }
                });
            }
            callback(new CallbackInfo { Status = CallStatus.COMPLETE, Error = localPaths == null ? CallError.FAIL : CallError.NONE });
        }

        public void TransferToPC(IDeviceConnectionInfo conInfo, string sourcePath, ulong fileSize, string targetPath, ExecCallback callback, bool option)
        {
            string localPath = LocalPath(conInfo, sourcePath);
            Answer(() =>
            {
                CallError error = CallError.NONE;
                try
                {
                    File.Copy(localPath, targetPath, true);
                }
                catch (Exception)
                {
                    error = CallError.FAIL;
                }
                if (error == CallError.NONE)
                {
                    callback(new CallbackInfo
                    {
                        Status = CallStatus.PROGRESS,
                        FileInfo = new DeviceFileInfo { Path = DevicePath(conInfo, localPath) },
                        Current = (ulong)new FileInfo(targetPath).Length
                    });
                }
                callback(new CallbackInfo { Status = CallStatus.COMPLETE, Error = error });
            });
        }

        public void Delete(IDeviceConnectionInfo conInfo, string path, ExecCallback callback, object userData)
        {
            string localPath = LocalPath(conInfo, path);
            Answer(() =>
            {
                File.Delete(localPath);
                if (callback != null)
                {
                    callback(new CallbackInfo { Status = CallStatus.COMPLETE });
                }
            });
        }
    }
}
