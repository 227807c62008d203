/*
 * These tests build a fake phone as a temporary folder whose phone.txt gives the model, the
 * firmware, the device paths, the volumes and the browsable volumes. They then run the Bada crash
 * broker against a FolderPhone. Run wires the progress and finished events, starts the broker and
 * drains the phone's queue. It then reads the log count and the zip list, loads every zip entry
 * into memory and deletes the zips. AssertCollected checks one crash folder: its two files must be
 * in a zip, reported as progress and gone from the phone. The tests cover the system dump,
 * internal and memory-card app crashes, empty runs, failed copies, browsable volumes and crash
 * list lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

using Stubs;

namespace Kies.Plugin.CrashBroker.Tests
{
    /// <summary>
    /// Each test lays out its own phone folder and drives the broker through ICrashBrokerForTarget
    /// as the example does. Model names differ, so tests share no staging folder or zip name.
    /// </summary>
    public class CrashBrokerTests
    {
        private class Pass
        {
            public FolderPhone Phone;
            public CrashBrokerForTarget_Bada Broker;
            /// <summary>
            /// Counts OnTransferPC_Finished events; every test expects exactly one per pass,
            /// whatever failed or was skipped.
            /// </summary>
            public int Finished;
            public int Count;
            public List<string> Progress = new List<string>();
            /// <summary>
            /// Stays null until GetCrashLogList fills it through ref.
            /// </summary>
            public List<string> Zips;
            /// <summary>
            /// Keyed by entry name, so a name repeated across zips keeps only the last content
            /// read.
            /// </summary>
            public Dictionary<string, string> Entries = new Dictionary<string, string>();
        }

        /// <summary>
        /// Each file is "path" under the phone folder, holding its own path, or "path=content".
        /// </summary>
        private static string Phone(string model, string browsable, params string[] files)
        {
            // A random folder keeps each test's phone apart, while the distinct model names keep
            // the staging folders and zip names apart.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The Device entries point at INTSYS:/Log/debug.txt and OSP:/Crash/AppCrashList.txt,
            // which are the files the tests lay out. Volumes named in Browsable are skipped by the
            // broker.
            File.WriteAllText(Path.Combine(folder, "phone.txt"), "ModelName=" + model + "\nFirmwareVersion=T1/T2/T3\n" +
                "Device.62=INTSYS:/Log\nDevice.63=debug.txt\nDevice.64=OSP:/Crash\nDevice.65=AppCrashList.txt\n" +
                "Volumes=INTSYS,OSP,EXTSYS\nBrowsable=" + browsable);
            foreach (string file in files)
            {
                // The limit of 2 lets the content itself hold '='. With no '=', only the path is
                // returned, so Last() writes the path as content: "a/b.txt" holds "a/b.txt", and
                // "a/b.txt=" holds an empty string.
                string[] pathAndContent = file.Split(new[] { '=' }, 2);
                string path = Path.Combine(folder, pathAndContent[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathAndContent.Last());
            }
            return folder;
        }

        /// <summary>
        /// Runs one collection pass, reads the entries of the zips it made, then deletes them.
        /// </summary>
        private static Pass Run(string folder, Action onProgress = null)
        {
            Pass pass = new Pass();
            pass.Phone = new FolderPhone(folder);
            pass.Broker = new CrashBrokerForTarget_Bada(pass.Phone);
            ICrashBrokerForTarget broker = pass.Broker;
            // onProgress runs after the path is recorded, so a test can change the phone between
            // one copy and the next.
            broker.OnTransferPC_ProgressChanged += (sender, filePath, current) =>
            {
                pass.Progress.Add(filePath);
                onProgress?.Invoke();
            };
            broker.OnTransferPC_Finished += sender => pass.Finished++;
            broker.StartCrashBroker();
            // The count and the zip list are read only after the queued phone work has run, so
            // they describe a finished pass.
            pass.Phone.RunQueue();
            pass.Count = broker.GetLogCountFromTarget();
            broker.GetCrashLogList(ref pass.Zips);
            foreach (string zip in pass.Zips)
            {
                using (ZipFile zipFile = new ZipFile(zip))
                {
                    foreach (ZipEntry entry in zipFile)
                    {
                        // Files hold their own phone path by default, so an entry's text shows
                        // which file it came from.
                        pass.Entries[entry.Name] = new StreamReader(zipFile.GetInputStream(entry)).ReadToEnd();
                    }
                }
                // Deleting each zip leaves nothing behind under PATH_PC for later tests.
                File.Delete(zip);
            }
            return pass;
        }

        /// <summary>
        /// Both files of the crash folder at volumeFolder are in the zip under the package's names
        /// and gone from the phone.
        /// </summary>
        private static void AssertCollected(Pass pass, string folder, string package, string volumeFolder)
        {
            foreach (string file in new[] { "crashinfo", "stackframe" })
            {
                string path = volumeFolder + "/" + file + ".txt";
                // Entry names start with the package and the file name, such as "pkgA_crashinfo_".
                // Single fails if there is no such entry or more than one.
                Assert.Equal(path, Assert.Single(pass.Entries, entry => entry.Key.StartsWith(package + "_" + file + "_")).Value);
                // Progress paths drop the volume and use backslashes:
                // "OSP/Apps/pkgA/Crash/crashinfo.txt" is reported as
                // "\Apps\pkgA\Crash\crashinfo.txt".
                Assert.Contains("\\" + path.Substring(path.IndexOf('/') + 1).Replace('/', '\\'), pass.Progress);
                Assert.False(File.Exists(Path.Combine(folder, path)));
            }
        }

        [Fact]
        public void CreatingTheBrokerEmptiesTheModelsStagingFolder()
        {
            FolderPhone phone = new FolderPhone(Phone("Tst/Staging", ""));
            // The staging folder is named after the model with '/' turned into '_'. The first
            // broker must already have created it, or the write below would fail.
            string staging = new CrashBrokerForTarget_Bada(phone).PATH_PC + "\\Tst_Staging";
            File.WriteAllText(staging + "\\leftover.txt", "from an earlier run");

            // Constructing a second broker for the same model must clear the leftover file.
            new CrashBrokerForTarget_Bada(phone);

            Assert.Empty(Directory.GetFileSystemEntries(staging));
            Directory.Delete(staging);
        }

        [Fact]
        public void SystemCrashDumpIsZippedAndDeletedFromThePhone()
        {
            string folder = Phone("Tst-Dump", "", "INTSYS/Log/debug.txt");

            Pass pass = Run(folder);

            // The name parts are bada, crashlog, NULL, the model, the firmware up to its first
            // '/', a number, and fourteen digits.
            Assert.Matches(@"\\bada#crashlog#NULL#Tst-Dump#T1#\d+#\d{14}\.zip$", Assert.Single(pass.Zips));
            Assert.StartsWith(pass.Broker.PATH_PC, pass.Zips[0]);
            Assert.Equal("INTSYS/Log/debug.txt", pass.Entries["debug.txt"]);
            Assert.False(File.Exists(Path.Combine(folder, "INTSYS/Log/debug.txt")));
            Assert.Equal(1, pass.Finished);
            // The dump counts as one log.
            Assert.Equal(1, pass.Count);
        }

        [Fact]
        public void InternalAppCrashesAreCollected()
        {
            string folder = Phone("Tst-Internal", "", "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash\n/OSP/Apps/pkgB/Crash\n",
                "OSP/Apps/pkgA/Crash/crashinfo.txt", "OSP/Apps/pkgA/Crash/stackframe.txt",
                "OSP/Apps/pkgB/Crash/crashinfo.txt", "OSP/Apps/pkgB/Crash/stackframe.txt");

            Pass pass = Run(folder);

            AssertCollected(pass, folder, "pkgA", "OSP/Apps/pkgA/Crash");
            AssertCollected(pass, folder, "pkgB", "OSP/Apps/pkgB/Crash");
            Assert.Equal(4, pass.Entries.Count);
            Assert.Equal(1, pass.Finished);
            // Two crash folders of two files each give four logs.
            Assert.Equal(4, pass.Count);
        }

        [Fact]
        public void MemoryCardAppCrashesAreCollectedThroughTheExternalVolume()
        {
            // The card path keeps only the package name and maps to EXTSYS/badaApp/pkgC/Crash. The
            // crash list itself is read from EXTSYS/Crash.
            string folder = Phone("Tst-Card", "", "EXTSYS/Crash/AppCrashList.txt=/MOUNT/MMC/x/y/pkgC/Crash\n",
                "EXTSYS/badaApp/pkgC/Crash/crashinfo.txt", "EXTSYS/badaApp/pkgC/Crash/stackframe.txt");

            Pass pass = Run(folder);

            AssertCollected(pass, folder, "pkgC", "EXTSYS/badaApp/pkgC/Crash");
            Assert.Equal(1, pass.Finished);
            Assert.Equal(2, pass.Count);
        }

        [Fact]
        public void NothingToCollectFinishesAtOnce()
        {
            Pass pass = Run(Phone("Tst-Nothing", ""));

            Assert.Equal(1, pass.Finished);
            Assert.Empty(pass.Zips);
            // With nothing to copy, no staging folder is left for the model.
            Assert.False(Directory.Exists(pass.Broker.PATH_PC + "\\Tst-Nothing"));
        }

        [Fact]
        public void GetLogFromTargetReportsAFileOfThePhonesOwnVolume()
        {
            Pass pass = Run(Phone("Tst-Get", "", "INTSYS/Info/build.txt"));
            List<string> reports = new List<string>();

            // The path is relative to a volume; the file is found under INTSYS.
            pass.Broker.GetLogFromTarget("\\Info\\build.txt", info =>
            {
                reports.Add(info.Status + (info.FileInfo == null ? "" : " " + info.FileInfo.Path + " " + info.FileInfo.Size));
                return true;
            });
            pass.Phone.RunQueue();

            // The size 21 is the length of the content "INTSYS/Info/build.txt". COMPLETE is
            // reported without file info.
            Assert.Equal(new[] { "FILE_INFO \\Info\\build.txt 21", "COMPLETE" }, reports);
        }

        // The rules that the jobs rest on.

        [Fact]
        public void FailedTransferStillFinishesAndIsNotCounted()
        {
            // Only the first copy succeeds, because deleting both files on the first progress
            // report makes the second copy fail.
            string folder = Phone("Tst-Failed", "", "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash",
                "OSP/Apps/pkgA/Crash/crashinfo.txt", "OSP/Apps/pkgA/Crash/stackframe.txt");

            // The phone loses the crash files once the first of them has been copied.
            Pass pass = Run(folder, () => Array.ForEach(Directory.GetFiles(Path.Combine(folder, "OSP/Apps/pkgA/Crash")), File.Delete));

            Assert.Single(pass.Entries);
            Assert.Equal(1, pass.Finished);
            Assert.Equal(1, pass.Count);
        }

        [Fact]
        public void CrashFoldersWithNothingToCopyStillFinish()
        {
            // The listed folder is not on the phone: only the dump is zipped.
            Pass pass = Run(Phone("Tst-Missing", "", "INTSYS/Log/debug.txt", "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash"));

            // The listed folder does not exist, so only the dump is zipped, and the pass still
            // finishes.
            Assert.Equal("debug.txt", Assert.Single(pass.Entries).Key);
            Assert.Equal(1, pass.Finished);

            // An empty stackframe.txt is left out and left on the phone.
            string folder = Phone("Tst-Empty", "", "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash",
                "OSP/Apps/pkgA/Crash/crashinfo.txt", "OSP/Apps/pkgA/Crash/stackframe.txt=");

            pass = Run(folder);

            Assert.StartsWith("pkgA_crashinfo_", Assert.Single(pass.Entries).Key);
            // An empty file is neither zipped nor deleted.
            Assert.True(File.Exists(Path.Combine(folder, "OSP/Apps/pkgA/Crash/stackframe.txt")));
            Assert.Equal(1, pass.Finished);
        }

        [Fact]
        public void PhoneThatAnswersAtOnceGetsEachFileCopiedOnce()
        {
            string folder = Phone("Tst-AtOnce", "", "INTSYS/Log/debug.txt",
                "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash\n/MOUNT/MMC/x/y/pkgC/Crash\n",
                "OSP/Apps/pkgA/Crash/crashinfo.txt", "OSP/Apps/pkgA/Crash/stackframe.txt",
                "EXTSYS/badaApp/pkgC/Crash/crashinfo.txt", "EXTSYS/badaApp/pkgC/Crash/stackframe.txt");
            // The broker must still copy each file exactly once when the phone answers at once.
            File.AppendAllText(Path.Combine(folder, "phone.txt"), "\nAnswersAtOnce=yes");

            Pass pass = Run(folder);

            AssertCollected(pass, folder, "pkgA", "OSP/Apps/pkgA/Crash");
            AssertCollected(pass, folder, "pkgC", "EXTSYS/badaApp/pkgC/Crash");
            // The zips hold the dump plus four app crash files. Only the four app crash files
            // raise progress events, so the dump is not reported.
            Assert.Equal(5, pass.Entries.Count);
            Assert.Equal(4, pass.Progress.Count);
            Assert.Equal(1, pass.Finished);
            Assert.Equal(5, pass.Count);
        }

        [Fact]
        public void VolumesThatCanBeBrowsedAreSkipped()
        {
            // INTSYS and OSP are skipped even though they hold a dump and a crash list. EXTSYS is
            // not browsable, but it holds nothing.
            string folder = Phone("Tst-Browsed", "INTSYS,OSP", "INTSYS/Log/debug.txt",
                "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash", "OSP/Apps/pkgA/Crash/crashinfo.txt");

            Pass pass = Run(folder);

            Assert.Empty(pass.Zips);
            Assert.True(File.Exists(Path.Combine(folder, "INTSYS/Log/debug.txt")));
            Assert.Equal(0, pass.Count);
        }

        [Fact]
        public void CrashListLinesOfNeitherFormAreIgnored()
        {
            // Only lines shaped like /OSP/Apps/<pkg>/Crash or /MOUNT/MMC/x/y/<pkg>/Crash are
            // taken. The /Media, /MOUNT/SD and /OSP/pkgG lines are ignored even though their files
            // exist.
            string folder = Phone("Tst-Lines", "", "OSP/Crash/AppCrashList.txt=/OSP/Apps/pkgA/Crash\n/Media/Apps/pkgE/Crash\n/MOUNT/SD/x/y/pkgF/Crash\n/OSP/pkgG\n",
                "OSP/Apps/pkgA/Crash/crashinfo.txt", "OSP/Apps/pkgE/Crash/crashinfo.txt", "EXTSYS/badaApp/pkgF/Crash/crashinfo.txt", "OSP/pkgG/crashinfo.txt");

            Pass pass = Run(folder);

            Assert.StartsWith("pkgA_crashinfo_", Assert.Single(pass.Entries).Key);
            Assert.Equal(1, pass.Count);
        }
    }
}
