// Plays the host program's part, which can't be had: it connects the stand-in phone over the
// folder given first, loads the crash broker for it and drives one collection pass. Each further
// argument is a path on the phone that it then asks for with GetLogFromTarget.
using System;
using System.Collections.Generic;

using Kies.Interface.DeviceDataService;
using Kies.Plugin.CrashBroker;
using Stubs;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            FolderPhone phone = new FolderPhone(args[0]);
            ICrashBrokerForTarget broker = new CrashBrokerForTarget_Bada(phone);

            broker.OnTransferPC_ProgressChanged += (sender, filePath, current) => Console.WriteLine("progress: {0} {1} bytes", filePath, current);
            broker.OnTransferPC_Finished += sender =>
            {
                Console.WriteLine("finished: {0} logs", broker.GetLogCountFromTarget());
                List<string> logList = null;
                broker.GetCrashLogList(ref logList);
                foreach (string zip in logList)
                {
                    Console.WriteLine("zip: {0}", zip);
                }
            };

            broker.StartCrashBroker();
            phone.RunQueue();

            for (int i = 1; i < args.Length; i++)
            {
                broker.GetLogFromTarget(args[i], info =>
                {
                    if (info.Status == CallStatus.FILE_INFO)
                    {
                        Console.WriteLine("log: {0} {1} bytes", info.FileInfo.Path, info.FileInfo.Size);
                    }
                    else if (info.Error != CallError.NONE)
                    {
                        Console.WriteLine("log: {0} failed", args[i]);
                    }
                    return true;
                });
                phone.RunQueue();
            }
        }
    }
}
