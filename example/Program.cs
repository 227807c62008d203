// Plays the host program's part, which can't be had: it connects the stand-in phone over the
// folder given first, loads the crash broker for it and drives one collection pass.
using System;
using System.Collections.Generic;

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
        }
    }
}
