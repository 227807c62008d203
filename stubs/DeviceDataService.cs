// Stands in for the host program's device data service types, which no registry serves: only the
// members that the plug-in uses.
namespace Kies.Interface.DeviceDataService
{
    public enum CallStatus
    {
        COMPLETE,
        FILE_INFO,
        PROGRESS
    }

    public enum CallError
    {
        NONE,
        FAIL
    }

    public class DeviceFileInfo
    {
        public string Path;
        public ulong Size;
    }

    public class CallbackInfo
    {
        public CallStatus Status;
        public CallError Error;
        public DeviceFileInfo FileInfo;
        public ulong Current;
    }

    public delegate bool ExecCallback(CallbackInfo info);
}
