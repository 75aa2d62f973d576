/*
 * Packages a presentation binary into a self-extracting executable by running an external 7z.exe
 * from a small dialog. A constructor picks the input file, either directly or through a file
 * dialog. init then derives every path, copies the binary into a temp folder and shows the form
 * modally. When the form is shown, the base archive data.7z is built first if it is missing. A
 * copy of it then gets the binary, the resource files the binary lists, the splash image and the
 * settings added. Each archiver run ends in an Exited handler that continues the chain, and the
 * last handler writes the executable.
 */
using PlayerLib.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PlayerExport
{
    public class Form1 : Form
    {
        private string filenameWithoutExt;

        /// <summary>
        /// Holds the startup folder unless the first constructor replaces it. Archiver working
        /// directory, temp folder and zip source folder all hang off it.
        /// </summary>
        private string startDir = Application.StartupPath;
        
        // commands for 7z
        private string t7zArg;
        /// <summary>
        /// Zip arguments, used only when toggle is set, to pack the finished executable a second
        /// time.
        /// </summary>
        private string tzipArgs;

        // file variables
        private string exefile;
        private string zip7file;
        private string zipfile;
        private string binfile;
        private string listfile;
        private string datafile;
        private string splashfile;
        private string settings;
        private bool toggle;
        private string zipSrcDir;
        private string tempdir;
        private string sourceDir;
        private bool isDrag;
        private Process p;

        private Button button1;
        private Button button2;
        private OpenFileDialog openFileDialog1;

        // init
        public Form1(string _filename, bool _toggle)
        {
            // Goes two folder levels above the startup path. For example, C:/app/bin/Debug becomes
            // C:/app.
            startDir = new DirectoryInfo(Application.StartupPath).Parent.Parent.FullName;
           init(_filename, false, _toggle);
        }

        public Form1(string app, string _filename, bool _toggle)
        {
            init(_filename, false, _toggle);
        }
        public Form1(string app, string _filename)
        {
            // A name ending in .prs.bin is taken as given and marked as dragged, so init keeps the
            // original file. Any other name falls back to the file dialog.
            if (_filename.ToLower().EndsWith(".prs.bin"))
            {
                init(_filename, true, false);
            }
            else
            {
                initFiledialog();
                if (openFileDialog1.ShowDialog() != DialogResult.OK) { exit(); }
                else
                {
                    init(openFileDialog1.FileName, true, false);
                }
            }
        }
        public Form1(string app)
        {
            initFiledialog();
            openFileDialog1.Title = Application.StartupPath;
            if (openFileDialog1.ShowDialog() != DialogResult.OK) { exit(); }
            else
            {
                init(openFileDialog1.FileName, true, false);
            }
        }

        /// <summary>
        /// Every path is derived here. With startDir C:/app and input C:/scenes/my show.prs.bin,
        /// binfile is C:/app/Data/temp/my_show.bin, and exefile and zipfile are
        /// C:/scenes/my_show.exe and .zip. The constructor does not return until ShowDialog closes.
        /// </summary>
        private void init(string _filename, bool _isdrag, bool _toggle)
        {
            zipSrcDir = startDir + @"/Data/zipsource/";
            tempdir = startDir + @"/Data/temp/";
            sourceDir = startDir + @"/player/";
            splashfile = @"Data/playerSplash.jpg";
            settings = @"Data/playerSettings.dat";
            isDrag = _isdrag;
            toggle = _toggle;

            if (!Directory.Exists(tempdir)) { Directory.CreateDirectory(tempdir); }

            // The suffix is removed before clearString lowercases the name, and Replace is
            // case-sensitive. So an upper-case .PRS.BIN ending stays in the name.
            filenameWithoutExt = clearString(new FileInfo(_filename).Name.Replace("§temp§", "").Replace(".prs.bin", ""));
            // Overwrites the player folder set above, so the exe and zip land next to the input
            // file.
            sourceDir = new FileInfo(_filename).DirectoryName + @"/";
            datafile = zipSrcDir + @"data.7z";
            binfile = tempdir + filenameWithoutExt + ".bin";
            exefile = sourceDir + filenameWithoutExt + ".exe";
            zip7file = tempdir + @"data.7z";
            zipfile = sourceDir + filenameWithoutExt + ".zip";
            listfile = tempdir + "list.txt";
            File.Copy(_filename, binfile,true);

            if (!isDrag)
            {
                // Also deletes the name with every ".bin" removed, e.g. x.prs next to x.prs.bin.
                // Failures are ignored, so a missing or locked file does not stop the build.
                try { File.Delete(_filename); File.Delete(_filename.Replace(".bin", "")); }
                catch { }
            }

            string toggle_switch = (toggle) ? " -seml " : " ";
            
            // The @ prefix makes 7z read the file names from listfile, one per line.
            t7zArg = "a -t7z \"" + zip7file + "\" @\"" + listfile + "\"";
            tzipArgs = "a -tzip \"" + zipfile + "\"" + toggle_switch + " -mx0 \"" + exefile + "\"";
            
            InitializeComponent();
            ShowDialog();
        }
        private string clearString(string name)
        {
            // Lowercases, spells out umlauts and ß, and turns spaces into underscores. For
            // example, "Über Szene" becomes "ueber_szene".
            return name.ToLower().Replace("ß", "sz").Replace("ü", "ue").Replace("ö", "oe").Replace("ä", "ae").Replace(" ", "_");
        }


        private void Form1_Load(object sender, EventArgs e)
        {
            //create Dataset if not exist
            if (!File.Exists(datafile))
            {
                createDataFile(true);
            }
            else { 
                createDataFile(false); 
            }
            
        }
        /// <summary>
        /// dataOnly builds the base archive from presenter.exe and the files under Data, Data/lib
        /// and Data/unity. Otherwise the base archive is copied to temp and the scene files are
        /// appended to that copy. -mx0 stores them without compression.
        /// </summary>
        private void createDataFile(bool dataOnly)
        {
            if (dataOnly) {
                this.Text = "erstelle neuen DataFile... ";
                symbList.Clear();
                symbList.Add("presenter.exe");
                // The Data paths stay relative. 7z resolves them against its working directory,
                // startDir.
                symbList.AddRange(Directory.GetFiles("Data"));
                symbList.AddRange(Directory.GetFiles("Data/lib"));
                symbList.AddRange(Directory.GetFiles("Data/unity"));
            }
            else
            {
                symbList.Clear();
                t7zArg += " -mx0";
                this.Text = "erstelle... " + filenameWithoutExt;
                File.Copy(datafile, zip7file,true);
                openBin();
                
                symbList.Add(new FileInfo(binfile).FullName);
                symbList.Add(splashfile);
                symbList.Add(settings);

            }
            createZip(dataOnly);
        }
        #region Binary Import from Presenter

        /// <summary>
        /// Reads the binary with length-prefixed strings. The first string must contain the marker.
        /// The version string must hold a ':', or Split(':')[1] throws. The offset table is an
        /// Int32 count followed by that many Int64 values, so 3 offsets take 24 bytes. Reading
        /// jumps to offsets[0], which needs a count of at least 1. There it reads a name, an Int32
        /// count and that many resource names. Each name is added once to symbList.
        /// </summary>
        public void openBin()
        {
            if (!File.Exists(binfile)) { this.Text = "ERROR: file not exist"; return; }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(binfile)))
            {
                if (reader.ReadString().Contains("pepPRESENTER binFile") == false) return;
                string version = reader.ReadString();
                string ft = version.Split(':')[1];
                string fileName = reader.ReadString();
                int numOfOffsets = reader.ReadInt32();
                long[] offsets = new long[numOfOffsets];
                for (int i = 0; i < numOfOffsets; i++) { offsets[i] = reader.ReadInt64(); }
                reader.BaseStream.Seek(offsets[0], SeekOrigin.Begin);
                fileName = reader.ReadString();
                int numResFiles = reader.ReadInt32();
                for (int i = 0; i < numResFiles; i++)
                {
                    string tmpFilename = reader.ReadString();
                    if (!symbList.Contains(tmpFilename))
                    {
                        symbList.Add(tmpFilename);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Writes symbList to listfile, then runs 7z. Which handler is attached decides whether the
        /// chain continues with the scene archive or ends in the executable.
        /// </summary>
        private void createZip(bool dataOnly)
        {
            string tmpRessourceList = "";

            foreach (string item in symbList) { tmpRessourceList += item + "\r\n"; }
            File.WriteAllText(listfile, tmpRessourceList);
            p = new Process();
            p.EnableRaisingEvents = true;
            // Makes the Exited handlers run on the form's thread, where they may touch the buttons
            // and title.
            p.SynchronizingObject = this;

            p.StartInfo.Arguments = t7zArg;                 
            p.StartInfo.WorkingDirectory = startDir;
            p.StartInfo.FileName = zipSrcDir + "7z.exe";

            // zipdataset 
            if (dataOnly) { p.Exited += new EventHandler(p_Exited_dataOnly); }
            // ziprest 
            else { p.Exited += new EventHandler(p_Exited); }
            
            // execute
            try
            {
                UnityEngine.Debug.Log("workingDir "+ p.StartInfo.FileName);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.ErrorDialog = true;
                p.Start();
                // WaitForExit blocks the UI thread; SynchronizingObject runs the Exited handlers on
                // it too. An archiver that cannot be started is named in the title and leaves the
                // buttons in their waiting state.
                p.WaitForExit();
                
            }
            catch (System.Exception ex) { this.Text = "ERROR: " + ex.Message; }

        }
        /// <summary>
        /// Keeps the finished base archive as datafile. It then starts the scene pass, which
        /// creates a new Process in createZip.
        /// </summary>
        private void p_Exited_dataOnly(object sender, EventArgs e)
        {
            File.Move(zip7file, datafile);
            p.Exited -= new EventHandler(p_Exited_dataOnly);
            createDataFile(false);

        }
        private void p_Exited(object sender, EventArgs e)
        {
            // SFX section
            byte[] sfx = PlayerLib.Properties.Resources.sevenZ_sfx;
            // The config block sits between the SFX stub and the archive. It names presenter.exe
            // as the program to run and the scene's .bin name as its parameter. This matches the
            // bin file added to the archive.
            string config = ";!@Install@!UTF-8!\n";
            config += "ExecuteFile=\"presenter.exe\"\n";
            config += "ExecuteParameters=\"" + filenameWithoutExt + ".bin\"\n";
            config += ";!@InstallEnd@!";
            byte[] configByte = StrToByteArray(config);

            byte[] zipData = File.ReadAllBytes(zip7file);

            // The exe is the stub bytes, then the config text, then the whole 7z archive, written
            // in that order. FileMode.Create replaces an older exe.
            FileStream fs = File.Open(exefile, FileMode.Create);
            fs.Write(sfx, 0, sfx.Length);
            fs.Write(configByte, 0, configByte.Length);
            fs.Write(zipData, 0, zipData.Length);
            fs.Flush();
            fs.Close();
            if (toggle)
            {
                // The second run reuses the same Process with the zip arguments; its Exited
                // handler is removed first, so this method does not run again when that run ends.
                p.Exited -= new EventHandler(p_Exited);
                p.StartInfo.Arguments = tzipArgs;
                p.Start();
                button1.Text = "Test";
            }
            else
            {
                button1.Text = "Start";
            }
            // Only now is button1 enabled. Until then it shows "Wait" and stays disabled.
            button1.Enabled = true;
            button2.Text = "OK";
            this.Text = "Ready";
        }
        #region Buttons

        /// <summary>
        /// Runs the built executable and hides the form. The form closes when that program exits.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (File.Exists(exefile))
            {
                Process p2 = new Process();
                p2.EnableRaisingEvents = true;
                p2.Exited += new EventHandler(startPlayer_Exited);
                p2.StartInfo.FileName = exefile;

                p2.Start();
                this.TopMost = false;
                this.Visible = false;
            }
        }
        private void startPlayer_Exited(object sender, EventArgs e)
        {
            exit();
        }
        private void button2_Click(object sender, EventArgs e)
        {
            exit();
        }
        public void exit()
        {
            this.Close();
        }

        #endregion
        /// <summary>
        /// Resets the current directory and keeps every selected name in moreFileNames.
        /// </summary>
        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(Application.ExecutablePath));
            moreFileNames = new List<string>(openFileDialog1.FileNames);

        }

        /* UTILITIES */
        #region utility methodes
        public static byte[] StrToByteArray(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }
        #endregion
        List<string> moreFileNames = new List<string>();
        List<string> symbList = new List<string>();
        /// <summary>
        /// InitializeComponent later replaces openFileDialog1 with a new dialog. These settings
        /// apply only to the dialog shown from a constructor.
        /// </summary>
        private void initFiledialog()
        {
            // 
            // openFileDialog1
            // 
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.openFileDialog1.AddExtension = true;
            this.openFileDialog1.FileName = "";
            this.openFileDialog1.Filter = "pepPresenter Bin-Dateien|*.prs.bin";
            this.openFileDialog1.InitialDirectory = "scenes";
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.RestoreDirectory = true;
            this.openFileDialog1.SupportMultiDottedExtensions = true;
            this.openFileDialog1.Title = "Open pep PRESENTER SceneFile";
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
        }

        #region Init
        /// <summary>
        /// The control box is off, so button2 is the way to close. Shown is wired to Form1_Load, so
        /// the build starts once the form is visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(12, 12);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(134, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Wait";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(221, 12);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.AddExtension = false;
            this.openFileDialog1.FileName = "*.prs.bin";
            this.openFileDialog1.Filter = "pepPresenter Dateien|*.bin";
            this.openFileDialog1.InitialDirectory = "scenes";
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.RestoreDirectory = true;
            this.openFileDialog1.SupportMultiDottedExtensions = true;
            this.openFileDialog1.Title = "Add File";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(308, 50);
            this.ControlBox = false;
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }
        #endregion 
    }


}
