/*
 * Drives the legacy FlashBack forms and module: the settings shown at start, saving and loading
 * the file list, writing and clearing fb.ini on the drive, the trial count, a wrong serial, and
 * backup and restore when drive E: arrives. Ui keeps one STA thread with a running message loop,
 * and each test body runs there through Ui.Run. Test parallelization is off for the assembly
 * because every test shares the module's static state and the default form instances. Each test
 * copies the shipped tables into its own data folder and maps E: to its own folder, and the forms
 * are disposed after each test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FlashBack;
using FlashBack.My;
using Microsoft.VisualBasic.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Legacy.Tests
{
    /// <summary>
    /// FlashBack's forms live on one thread with a message loop, as in the program.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on first use of Ui; every Run call goes to this control's thread.
        /// </summary>
        private static readonly Control host = StartThread();

        private static Control StartThread()
        {
            // The control is made on the new thread, and the wait on ready keeps StartThread from
            // returning before its handle exists, which Invoke needs.
            Control control = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                // Application.Run with no form keeps the loop going, and the thread is a
                // background one so it does not keep the process alive.
                Application.Run();
            });
            thread.IsBackground = true;
            // An STA apartment, as Windows Forms expects on its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return control;
        }

        public static void Run(Action action)
        {
            try
            {
                // Invoke waits for the action on the UI thread and wraps any exception it throws
                // in TargetInvocationException.
                host.Invoke(action);
            }
            catch (TargetInvocationException e)
            {
                // Throws the inner exception again with its own stack trace, so a failed assertion
                // shows as itself.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Lets the forms' timers run until `done`, for at most ten seconds.
        public static void PumpUntil(Func<bool> done)
        {
            // On timeout it returns without error, leaving the caller's assertions to fail.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < end)
            {
                // Runs from inside Ui.Run on the UI thread, so DoEvents is what lets timers and
                // posted messages run while waiting.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Click(Control control)
        {
            // Calls the protected OnClick by reflection to raise Click as a user click would, with
            // no window needed.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }
    }

    /// <summary>
    /// Each test has its own copy of the tables as they ship, and drive E: mapped to its own folder.
    /// Tests run in the trial, in a HOME of their own (test.sh).
    /// </summary>
    public class FlashBackTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own work folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "flashback-test-" + Guid.NewGuid().ToString("N"));
        private readonly string usb;
        private frmDetectDrive detector;

        public FlashBackTests()
        {
            usb = Path.Combine(work, "usb");
            Directory.CreateDirectory(usb);
            Directory.CreateDirectory(Path.Combine(work, "data"));
            // The tables as shipped are copied from the test output's shipped folder, so each test
            // starts from them.
            foreach (string table in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped")))
            {
                File.Copy(table, Path.Combine(work, "data", Path.GetFileName(table)));
            }
            // Points the module at the copied tables.
            ModFlashBack.DataRoot = Path.Combine(work, "data");
            // Maps drive E: on the UI thread, like the rest of the program's work.
            Ui.Run(() => WinHost.MapDrive("E", usb));
        }

        public void Dispose()
        {
            Ui.Run(() =>
            {
                // Disposing the default instances makes MyProject.Forms create new ones for the
                // next test.
                MyProject.Forms.frmMain.Dispose();
                MyProject.Forms.frmData.Dispose();
                detector?.Dispose();
            });
            Directory.Delete(work, true);
        }

        private static DataRowCollection Rows(string table)
        {
            var DS = new DataSet();
            // The query names the table by its file, here a drive path such as E:\fb.ini, and
            // fills DS through the shared connection.
            ModFoxAdo.SetFoxDataSet("select * from \"" + table + "\"", ref DS, ref ModFlashBack.CN);
            return DS.Tables[0].Rows;
        }

        // Drive E: arrives, as the Windows host tells frmDetectDrive; returns once its backup or restore is over.
        private void Arrive()
        {
            // One detector per test, reused across several arrivals and disposed in Dispose.
            if (detector == null)
            {
                detector = new frmDetectDrive();
            }
            // backupInProgress is expected to be set by the time Broadcast returns; pumping then
            // lets the backup or restore run to its end.
            WinHost.Broadcast("E", true);
            Assert.True(ModFlashBack.backupInProgress);
            Ui.PumpUntil(() => !ModFlashBack.backupInProgress);
        }

        // Files to back up: docs/a.txt, docs/Docs/b.txt, docs/Docs/sub/c.txt.
        private string Docs()
        {
            // Builds a three-level tree so that a backup without subfolders leaves out Docs/sub.
            string docs = Path.Combine(work, "docs");
            Directory.CreateDirectory(Path.Combine(docs, "Docs", "sub"));
            File.WriteAllText(Path.Combine(docs, "a.txt"), "a");
            File.WriteAllText(Path.Combine(docs, "Docs", "b.txt"), "b");
            File.WriteAllText(Path.Combine(docs, "Docs", "sub", "c.txt"), "c");
            return docs;
        }

        private static ListBox List(params string[] paths)
        {
            var list = new ListBox();
            list.Items.AddRange(paths);
            return list;
        }

        [Fact]
        public void StartShowsTheTrialAndTheSettingsRow() => Ui.Run(() =>
        {
            // The path is stored in brackets and the form shows it without them.
            ModFlashBack.SetSetting("backuppath", "[/home/me/Documents]");
            ModFlashBack.SetSetting("list", ".T.");

            frmMain form = MyProject.Forms.frmMain;
            form.Show();

            // TrialUses(0) reads the count without changing it.
            Assert.Equal("Trial: " + ModFlashBack.TrialUses(0) + " Uses Left", form.lblDemo.Text);
            Assert.Equal("/home/me/Documents", form.txtBackupPath.Text);
            Assert.True(form.panList.Visible);
            // E and 5 come from the settings row as shipped.
            Assert.Equal("E", form.txtUSBDrive.Text);
            Assert.Equal("5", form.txtBackMax.Text);
        });

        [Fact]
        public void FileListRoundTripsThroughFilelistDbf() => Ui.Run(() =>
        {
            frmMain form = MyProject.Forms.frmMain;
            // A trailing backslash marks a folder entry.
            ListBox saved = List("/home/me/a.txt", "/home/me/Docs\\");
            form.saveFileList(ref saved);

            ListBox names = new ListBox(), paths = new ListBox();
            Label total = new Label();
            form.LoadFileList(ref names, ref paths, ref total);

            // A file is listed by its name, a folder as a backslash and its name.
            Assert.Equal(new[] { "a.txt", "\\Docs" }, names.Items.Cast<string>());
            Assert.Equal(new[] { "/home/me/a.txt", "/home/me/Docs\\" }, paths.Items.Cast<string>());
            Assert.Equal("2 Items Selected", total.Text);
        });

        [Fact]
        public void SaveToUsbWritesOneInstructionPerListEntry() => Ui.Run(() =>
        {
            ModFlashBack.SetSetting("list", ".T.");
            ModFlashBack.SetSetting("compress", ".T.");
            frmMain form = MyProject.Forms.frmMain;
            form.Show();
            ListBox saved = List("/home/me/a.txt", "/home/me/Docs\\");
            form.saveFileList(ref saved);

            // Saving with the list setting on writes one fb.ini row per list entry onto drive E:.
            Ui.Click(form.lblSaveToUSB);

            Assert.True(File.Exists(Path.Combine(usb, "fb.ini")));
            DataRowCollection rows = Rows("E:\\fb.ini");
            Assert.Equal(new[] { "/home/me/a.txt", "/home/me/Docs\\" }, rows.Cast<DataRow>().Select(row => ((string)row["file1"]).Trim()));
            // Each row carries list and compress as set and subfolders off.
            Assert.All(rows.Cast<DataRow>(), row => Assert.Equal(new object[] { true, false, true }, new[] { row["list"], row["subfolders"], row["compress"] }));
            Assert.True(form.INIExists);
        });

        [Fact]
        public void SaveToUsbWritesThePathRowAndClearFromUsbRemovesIt() => Ui.Run(() =>
        {
            frmMain form = MyProject.Forms.frmMain;
            form.Show();
            form.txtBackupPath.Text = "/home/me/Documents";

            // With list off, one row holds the backup path with subfolders on, and the path is
            // also saved in the settings.
            Ui.Click(form.lblSaveToUSB);

            DataRow row = Rows("E:\\fb.ini").Cast<DataRow>().Single();
            Assert.Equal("/home/me/Documents", ((string)row["file1"]).Trim());
            Assert.Equal(new object[] { false, true, false }, new[] { row["list"], row["subfolders"], row["compress"] });
            Assert.Equal("/home/me/Documents", ModFlashBack.GetSetting("backuppath", false).Trim());

            // A second click finds fb.ini present and removes it.
            Ui.Click(form.lblSaveToUSB);

            Assert.False(File.Exists(Path.Combine(usb, "fb.ini")));
            Assert.False(form.INIExists);
        });

        [Fact]
        public void TrialCountsDownToExpired() => Ui.Run(() =>
        {
            // TrialUses(n) adds n to the count and returns the new count.
            int before = ModFlashBack.TrialUses(0);
            try
            {
                Assert.True(before > 0);
                // Each use lowers the count by one, through to -1: from 5 the returns are 4, 3, 2,
                // 1, 0 and -1.
                for (int left = before - 1; left >= -1; left--)
                {
                    Assert.Equal(left, ModFlashBack.TrialUses(-1));
                }
                Assert.True(ModFlashBack.TrialUses(0) < 0);
            }
            finally
            {
                // The other tests run in the trial as it was.
                ModFlashBack.TrialUses(before - ModFlashBack.TrialUses(0));
            }
        });

        [Fact]
        public void WrongSerialLeavesTheCopyUnregistered() => Ui.Run(() =>
        {
            // SetRegistry fills in an activation code and shows it in the label, even for a serial
            // that is not accepted.
            string actCode = "", serial = "1234-5678-9ABC";
            TextBox code1 = new TextBox(), code2 = new TextBox(), code3 = new TextBox();
            Label shown = new Label();
            ModFlashBack.SetRegistry(ref actCode, ref serial, true, ref code1, ref code2, ref code3, ref shown);
            Assert.NotEqual("", actCode);
            Assert.Equal(actCode, shown.Text);

            frmMain form = MyProject.Forms.frmMain;
            form.Show();

            // The form still shows the trial after the wrong serial.
            Assert.StartsWith("Trial: ", form.lblDemo.Text);
        });

        [Fact]
        public void ArrivalBacksUpTheListedFilesAndFoldersToTheDrive() => Ui.Run(() =>
        {
            string docs = Docs();
            ModFlashBack.SetSetting("list", ".T.");
            frmMain form = MyProject.Forms.frmMain;
            form.Show();
            // One file and one folder entry, so a.txt and Docs are backed up while Docs/sub is
            // left out.
            ListBox saved = List(Path.Combine(docs, "a.txt"), Path.Combine(docs, "Docs") + "\\");
            form.saveFileList(ref saved);
            Ui.Click(form.lblSaveToUSB);
            int uses = ModFlashBack.TrialUses(0);

            Arrive();

            Assert.Equal(uses - 1, ModFlashBack.TrialUses(0));
            // The backup goes under one dated-style folder in FlashBack; trimming the leading
            // slash keeps Path.Combine from dropping the earlier parts.
            string backup = Path.Combine(Directory.GetDirectories(Path.Combine(usb, "FlashBack")).Single(), docs.TrimStart('/'));
            Assert.Equal("a", File.ReadAllText(Path.Combine(backup, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(backup, "Docs", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(backup, "Docs", "sub")));
            Assert.Equal("Backup Complete!", MyProject.Forms.frmData.lstFiles.Items.Cast<string>().Last());
        });

        [Fact]
        public void ArrivalsKeepAtMostBackmaxBackupsAndRestoreBringsTheFilesBack() => Ui.Run(() =>
        {
            string docs = Docs();
            // backmax 2 with compression: three arrivals leave two zip files, and each arrival
            // takes one trial use.
            ModFlashBack.SetSetting("backmax", "2");
            ModFlashBack.SetSetting("compress", ".T.");
            frmMain form = MyProject.Forms.frmMain;
            form.Show();
            form.txtBackupPath.Text = docs;
            Ui.Click(form.lblSaveToUSB);
            int uses = ModFlashBack.TrialUses(0);

            for (int arrival = 0; arrival < 3; arrival++)
            {
                Arrive();
            }

            Assert.Equal(uses - 3, ModFlashBack.TrialUses(0));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(usb, "FlashBack"), "*.zip").Length);

            // Deleting a.txt and changing c.txt shows that the restore brings back the saved
            // copies.
            File.Delete(Path.Combine(docs, "a.txt"));
            File.WriteAllText(Path.Combine(docs, "Docs", "sub", "c.txt"), "changed");
            // With restore set, the next arrival restores instead of backing up.
            ModFlashBack.SetSetting("restore", ".T.");

            Arrive();

            Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "a.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(docs, "Docs", "sub", "c.txt")));
            Assert.Equal("Restore Complete!", MyProject.Forms.frmData.lstFiles.Items.Cast<string>().Last());
        });
    }
}
