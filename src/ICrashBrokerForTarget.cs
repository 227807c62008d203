using System.Collections.Generic;

using Kies.Interface.DeviceDataService;
using Kies.Interface.MainUI;

namespace Kies.Plugin.CrashBroker
{
    /// <summary>
    /// The plug-in's contract: the host program drives a crash broker through it.
    /// </summary>
    public interface ICrashBrokerForTarget
    {
        void StartCrashBroker();
        void GetCrashLogList(ref List<string> logList);
        int GetLogCountFromTarget();
        void GetLogFromTarget(string pathLog, ExecCallback callback);

        event CrashDataHandler OnTransferPC_Finished;
        event CrashDataHandlerMore OnTransferPC_ProgressChanged;
    }
}
