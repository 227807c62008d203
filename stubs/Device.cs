// Stands in for the host program's device interfaces, which no registry serves: only the
// members that the plug-in calls.
using System.Collections.Generic;

using Kies.Interface.DeviceDataService;

namespace Kies.Interface.Device
{
    public interface IDeviceConnectionInfo
    {
        bool CanBeBrowsed { get; }
        string DisplayVolumeName { get; }
    }

    public interface IDevice
    {
        string ModelName { get; }
        string FirmwareVersion { get; }
        string GetPropertyValueFromProfile(string section, int number);
        List<IDeviceConnectionInfo> DeviceConnectionList { get; }
    }

    /// <summary>
    /// The plug-in's calls don't show what their bool arguments mean; they are passed on and the
    /// stand-in phone doesn't read them.
    /// </summary>
    public interface IDeviceHelper
    {
        IDevice Device { get; }
        string IsExistFileInDevice(IDeviceConnectionInfo conInfo, string folder, string file, bool option1, bool option2);
        void ListAllFiles(IDeviceConnectionInfo conInfo, string folder, ExecCallback callback);
        void ListFile(IDeviceConnectionInfo conInfo, string path, ExecCallback callback);
        void TransferToPC(IDeviceConnectionInfo conInfo, string sourcePath, ulong fileSize, string targetPath, ExecCallback callback, bool option);
        void Delete(IDeviceConnectionInfo conInfo, string path, ExecCallback callback, object userData);
    }
}
