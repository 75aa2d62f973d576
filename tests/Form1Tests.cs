/*
 * Drives the export form through its dialogs and checks the files it writes. Each test writes a
 * scene file into its own folder, starts Form1 the way a drop, a hand-over, the file dialog or a
 * host would, and lets a WinForms timer answer each modal form until the Ready form's button is
 * clicked. The exported exe is then split into the SFX stub, its config block and a 7z archive,
 * and the system's 7z lists that archive and the cached runtime archive. External commands run
 * through Run, which hands back their output.
 */
using PlayerLib.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PlayerExport.Tests
{
    // The test exe's folder is laid out as a player folder from stubs/player, so, as for the
    // program, it is startDir and the working directory. The tests share it and run one at a time.
    public class Form1Tests
    {
        private static readonly string player = Application.StartupPath;
        private static readonly string app = Application.ExecutablePath;
        /// <summary>
        /// The runtime archive the export keeps in the player's Data folder; NoRuntimeArchive
        /// deletes it so a test sees it built again.
        /// </summary>
        private static readonly string datafile = Path.Combine(player, "Data/zipsource/data.7z");
        /// <summary>
        /// Entries the runtime archive must hold, relative to the player folder; every exported exe
        /// holds these plus the scene's bin.
        /// </summary>
        private static readonly string[] runtime = { "presenter.exe", "Data/playerSettings.dat", "Data/playerSplash.jpg", "Data/lib/placeholder.txt", "Data/unity/placeholder.txt" };
        private readonly string scenes;
        private readonly string resource;

        public Form1Tests()
        {
            // As on Windows, a control may be changed only from the thread that made it; the
            // archiver's Exited handlers change the form.
            Control.CheckForIllegalCrossThreadCalls = true;
            // Tests that change the working directory leave it changed, so each instance resets it
            // first.
            Directory.SetCurrentDirectory(player);
            // xUnit makes a new instance per test, so each test gets its own scenes/<guid> folder
            // with a pic.png; resource is that picture's path relative to the player folder, as a
            // scene lists it.
            resource = "scenes/" + Guid.NewGuid().ToString("N") + "/pic.png";
            scenes = Path.GetDirectoryName(Path.Combine(player, resource));
            Directory.CreateDirectory(scenes);
            File.WriteAllText(Path.Combine(player, resource), "picture");
        }

        [Fact]
        public void DroppedSceneBuildsRuntimeArchiveAndExportsExeNextToScene()
        {
            NoRuntimeArchive(player);
            // The resource is listed twice but expected once; the name's spaces, umlaut, ß, §temp§
            // marker and .prs part must come out as my_szene_groesze for both the exe and its bin.
            string scene = Scene("My Szene Größe§temp§.prs.bin", true, resource, resource);

            Assert.Equal("Start", Export(() => new Form1(app, scene), "button2"));

            Assert.Equal(Sorted(runtime), Entries(datafile));
            Assert.Equal(Sorted(runtime.Concat(new[] { "my_szene_groesze.bin", resource })), ExeEntries("my_szene_groesze"));
            // The dropped scene stays, unlike the handed-over one in the next test.
            Assert.True(File.Exists(scene));
        }

        [Fact]
        public void HandedOverSceneIsDeletedWithItsTwinAfterExport()
        {
            string scene = Scene("handed.prs.bin", true);
            // The twin has the scene's name without .bin; passing false asks for no zip.
            File.WriteAllText(Path.Combine(scenes, "handed.prs"), "twin");

            Assert.Equal("Start", Export(() => new Form1(app, scene, false), "button2"));

            Assert.True(File.Exists(Path.Combine(scenes, "handed.exe")));
            Assert.False(File.Exists(scene));
            Assert.False(File.Exists(Path.Combine(scenes, "handed.prs")));
        }

        [Fact]
        public void SceneWithoutHeaderExportsOnlyRuntimeBinSplashAndSettings()
        {
            // Without the header string the listed resource must be left out of the exe.
            string scene = Scene("other.prs.bin", false, resource);

            Export(() => new Form1(app, scene), "button2");

            Assert.Equal(Sorted(runtime.Concat(new[] { "other.bin" })), ExeEntries("other"));
        }

        [Fact]
        public void StartRunsExportedExeWhichStartsPresenterWithTheBin()
        {
            // For this test, presenter.exe records how it was started and what lies beside it.
            string presenter = Path.Combine(player, "presenter.exe");
            string record = Path.Combine(scenes, "started.txt");
            byte[] original = File.ReadAllBytes(presenter);
            // The script writes to a .tmp file and renames it last, so the polling loop never
            // reads half a record; ls shows what the exported exe unpacked, and $1 is the argument
            // it passed.
            File.WriteAllText(presenter, "#!/bin/sh\nls > \"" + record + ".tmp\"; echo \"$1\" >> \"" + record + ".tmp\"; mv \"" + record + ".tmp\" \"" + record + "\"\n");
            // The runtime archive is rebuilt so that it packs this script as presenter.exe.
            NoRuntimeArchive(player);
            try
            {
                string scene = Scene("started.prs.bin", true, resource);

                Export(() => new Form1(app, scene), "button1");

                // The exported exe runs on after Export returns, so this waits up to 60 s (600 ×
                // 100 ms).
                for (int i = 0; i < 600 && !File.Exists(record); i++) { Thread.Sleep(100); }
                // The unpacked folder's listing, followed by the argument started.bin.
                Assert.Equal(new[] { "Data", "presenter.exe", "scenes", "started.bin", "started.bin" }, File.ReadAllLines(record));
            }
            finally
            {
                // Puts the real presenter.exe back and drops the archive that packed the script,
                // so later tests build it again.
                File.WriteAllBytes(presenter, original);
                NoRuntimeArchive(player);
            }
        }

        [Fact]
        public void NoArgumentOpensFileDialogAndCancelEndsWithoutExport()
        {
            string title = null;
            Drive(() => new Form1(app), form =>
            {
                // With no argument the open dialog comes first; its title is the player folder.
                title = form.Text;
                form.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                return true;
            });

            Assert.Equal(player, title);
            Assert.Empty(Application.OpenForms);
            // Only the constructor's picture is left, so nothing was exported.
            Assert.Equal(new[] { Path.Combine(player, resource) }, Directory.GetFiles(scenes));
        }

        [Fact]
        public void FileDialogOkExportsFromAnotherWorkingDirectory()
        {
            NoRuntimeArchive(player);
            string scene = Scene("chosen.prs.bin", true);
            // Another working directory, with a scenes folder for the dialog to open in.
            string elsewhere = Path.Combine(scenes, "elsewhere");
            Directory.CreateDirectory(Path.Combine(elsewhere, "scenes"));
            Directory.SetCurrentDirectory(elsewhere);

            Drive(() => new Form1(app), form =>
            {
                if (form.Text == player)
                {
                    // The file name box is the ComboBox of exactly that type with empty text; the
                    // type check skips derived combo boxes.
                    form.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = scene;
                    form.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }
                // Later ticks reach the Ready form, whose button2 finishes the export.
                if (form.Text != "Ready") { return false; }
                ((Button)form.Controls["button2"]).PerformClick();
                return true;
            });

            Assert.True(File.Exists(Path.Combine(scenes, "chosen.exe")));
            // The runtime archive is built in the player folder, not under the working directory.
            Assert.True(File.Exists(datafile));
        }

        [Fact]
        public void ToggleZipsTheExeOnceAndOffersTest()
        {
            string scene = Scene("zipped.prs.bin", true);

            Assert.Equal("Test", Export(() => new Form1(app, scene, true), "button2"));

            string zip = Path.Combine(scenes, "zipped.zip");
            // 7z t fails while the zip is still being written, so this waits for a zip that tests
            // clean, for at most 60 s.
            for (int i = 0; i < 600 && !(File.Exists(zip) && Run("7z", "t \"" + zip + "\"", false) != null); i++) { Thread.Sleep(100); }
            Assert.Equal(new[] { "zipped.exe" }, Entries(zip));
            DateTime written = File.GetLastWriteTimeUtc(zip);
            // An unchanged write time after three seconds shows the zip was written once.
            Thread.Sleep(3000);
            Assert.Equal(written, File.GetLastWriteTimeUtc(zip));
        }

        [Fact]
        public void HostedFormTakesPlayerFolderTwoLevelsAboveExe()
        {
            // Two levels above the test folder, given presenter.exe and Data, serves as the player
            // folder when Form1 gets no exe path.
            string host = new DirectoryInfo(player).Parent.Parent.FullName;
            Run("cp", "-r presenter.exe Data \"" + host + "\"", true);
            NoRuntimeArchive(host);
            Directory.SetCurrentDirectory(host);
            string scene = Scene("hosted.prs.bin", true);

            Assert.Equal("Start", Export(() => new Form1(scene, false), "button2"));

            Assert.Equal(Sorted(runtime), Entries(Path.Combine(host, "Data/zipsource/data.7z")));
            Assert.Equal(Sorted(runtime.Concat(new[] { "hosted.bin" })), ExeEntries("hosted"));
        }

        // A player folder as installed: no cached runtime archive and no archive left in temp.
        private static void NoRuntimeArchive(string folder)
        {
            // File.Delete does not throw for a missing file, so this also works on a fresh folder.
            File.Delete(Path.Combine(folder, "Data/zipsource/data.7z"));
            File.Delete(Path.Combine(folder, "Data/temp/data.7z"));
        }

        // Writes a scene in the layout that openBin reads: header, version, name, offsets, then at
        // the first offset the name again and the resource list.
        private string Scene(string name, bool header, params string[] resources)
        {
            string path = Path.Combine(scenes, name);
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // BinaryWriter writes each string with a length prefix.
                writer.Write(header ? "pepPRESENTER binFile" : "another file");
                writer.Write("version:1");
                writer.Write(name);
                writer.Write(1);
                // A long that points just past itself: at position 40 it writes 48, where the
                // second copy of the name begins.
                writer.Write(writer.BaseStream.Position + 8);
                writer.Write(name);
                // An int count, then each resource path as a string.
                writer.Write(resources.Length);
                foreach (string item in resources) { writer.Write(item); }
            }
            return path;
        }

        // Runs a Form1 constructor, which shows its dialogs modally, while a timer hands each open
        // form to answer until it says it is done; after a minute every form is closed.
        private static void Drive(Action open, Func<Form, bool> answer)
        {
            bool done = false;
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 100;
                // Tick runs on the UI thread inside the modal loop of whatever form the
                // constructor is showing.
                timer.Tick += delegate
                {
                    // A copy of the list, since closing a form changes Application.OpenForms.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // After the deadline every open form is closed so a stuck test ends;
                        // before it, answer is called only until it first returns true, because ||
                        // skips it afterwards.
                        if (DateTime.Now > deadline) { form.Close(); }
                        else { done = done || answer(form); }
                    }
                };
                timer.Start();
                // Blocks until the constructor returns, after its modal forms have closed.
                open();
            }
            // Fails when answer never returned true.
            Assert.True(done);
        }

        // Clicks the named button once the export is ready and gives the text button1 had then.
        private static string Export(Action open, string click)
        {
            string button1 = null;
            Drive(open, form =>
            {
                if (form.Text != "Ready") { return false; }
                // Read before the click, so the result is what the Ready form offered on button1.
                button1 = form.Controls["button1"].Text;
                ((Button)form.Controls[click]).PerformClick();
                return true;
            });
            return button1;
        }

        // Checks that an exported exe is the SFX stub, then the config, then a 7z archive, and
        // lists that archive.
        private string[] ExeEntries(string name)
        {
            byte[] exe = File.ReadAllBytes(Path.Combine(scenes, name + ".exe"));
            byte[] sfx = Resources.sevenZ_sfx;
            string config = ";!@Install@!UTF-8!\nExecuteFile=\"presenter.exe\"\nExecuteParameters=\"" + name + ".bin\"\n;!@InstallEnd@!";
            // The exe must begin with the SFX module's bytes unchanged.
            Assert.Equal(sfx, exe.Take(sfx.Length).ToArray());
            // ASCII reads the config's bytes one to one; the line breaks must be single \n.
            Assert.Equal(config, Encoding.ASCII.GetString(exe, sfx.Length, config.Length));
            string archive = Path.Combine(scenes, name + ".7z");
            // Everything after the config is the 7z archive, written beside the exe so 7z can list
            // it.
            File.WriteAllBytes(archive, exe.Skip(sfx.Length + config.Length).ToArray());
            return Entries(archive);
        }

        private static string[] Entries(string archive)
        {
            // -slt prints a Path = line for the archive itself before its entries, which Skip(1)
            // drops; Substring(7) cuts the label and Trim a trailing \r.
            string[] lines = Run("7z", "l -slt \"" + archive + "\"", true).Split('\n');
            return Sorted(lines.Where(line => line.StartsWith("Path = ")).Skip(1).Select(line => line.Substring(7).Trim()));
        }

        private static string[] Sorted(IEnumerable<string> items)
        {
            // Ordinal order, so expected and listed entries compare the same on every culture.
            return items.OrderBy(item => item, StringComparer.Ordinal).ToArray();
        }

        // Gives the output of a finished command, or null where it failed and must not.
        private static string Run(string file, string arguments, bool mustPass)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the
                // command.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (mustPass) { Assert.Equal(0, process.ExitCode); }
                // Null marks a failed command for callers that poll, such as the zip test.
                return process.ExitCode == 0 ? output : null;
            }
        }
    }
}
