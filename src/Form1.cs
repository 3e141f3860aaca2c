/*
 * Checks for updates and repairs local files from a web server, then launches the Java application
 * from its jar. All the work runs synchronously inside the Load handler. It first compares a
 * hard-coded program version with a remote number, and if the remote one is higher it hands off to
 * a downloaded updater and exits. Otherwise it updates or repairs the jar, starts it through
 * cmd.exe, and fetches any missing patch libraries. When the local language file reads 中文, it then
 * refreshes the database and images, either because the jar version changed or because a size
 * check flags a file as damaged. Progress goes to the console, and the form hides itself and
 * closes when the work is done.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Runtime.InteropServices;

namespace HCD900line
{
    /// <summary>
    /// Window-less host form: its fields act as shared scratch state for the single long Form1_Load
    /// routine, and one WebClient instance serves every download.
    /// </summary>
    public class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load runs before Shown, so by the time this runs the update work in Form1_Load has
        /// already finished; hiding keeps the empty form off screen.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            this.Hide();
           
        }

       
        /// <summary>
        /// Remote addresses, each built in Form1_Load by appending a relative path to
        /// Settings.UpdateUrl.
        /// </summary>
        string official_img_file = "";
        string official_img_path = "";
        string official_exe_file = "";
        string official_mdb_file = "";
        string official_jar_file = "";
        string official_jar_version_file = "";
        string official_patch_path = "";
        string official_exe_version_file = "";
        string official_update_file = "";

        /// <summary>
        /// Local targets under Application.StartupPath; downloads overwrite these in place unless
        /// they go through tmp_file first.
        /// </summary>
        string this_img_file = "";
        string this_img_path = "";
        string this_exe_file = "";
        string this_mdb_file = "";
        string this_jar_file = "";
        string this_jar_version_file = "";
        string this_language_file = "";
        string this_patch_path = "";
        string this_update_file = "";

        /// <summary>
        /// Credentials sent only with the FTP directory listing of the image folder; the image
        /// files themselves are fetched over plain HTTP without them.
        /// </summary>
        string user = "";
        string password = "";

        /// <summary>
        /// Three parallel arrays indexed alike: patch_file holds bare names, and the other two hold
        /// the remote URL and local path built from the same slot.
        /// </summary>
        string[] official_patch_file = new string[10];
        string[] this_patch_file = new string[10];
        string[] patch_file = new string[10];

        string tmp_file = "";

        /// <summary>
        /// Lines of the most recently downloaded version text; only element 0 is parsed.
        /// </summary>
        string[] ver;
        /// <summary>
        /// Both jar versions stay at 0 if the check fails before they are assigned, so the later
        /// official &gt; this test is then false.
        /// </summary>
        float official_jar_ver;
        float this_jar_ver;
        int official_exe_ver;
        int this_exe_ver;

        string version_tmp = "";

        /// <summary>
        /// One-element array so File.AppendAllLines writes exactly one line holding the new jar
        /// version.
        /// </summary>
        string[] new_ver = new string[1];

        string ftp_img_path;
        string tmp = "";
        string language = "";
        /// <summary>
        /// Reused in turn for the jar, database and image file sizes and counts; i is also the
        /// counter of every loop here.
        /// </summary>
        long this_size;
        long this_count;
        int i;


        

        /// <summary>
        /// Runs the whole check-and-launch sequence in order: program update, jar update and
        /// launch, patches, then database and images. Each step catches its own failures and prints
        /// a message, so one failing download does not stop the later steps.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
           
            // The running program's own version number; any remote exe_version.txt whose first
            // line is greater than this triggers the updater hand-off.
            this_exe_ver = 1;
            this_exe_file = Application.ExecutablePath;
            // Shared temporary download target, reused for the jar and the database so a failed
            // download never leaves a half-written file at the real location.
            tmp_file = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\tmp_update";
            this_jar_file = Application.StartupPath + "\\hcd900line.jar";
            this_jar_version_file = Application.StartupPath + "\\lib\\version.ini";
            this_img_path = Application.StartupPath + "\\lib\\Image\\";
            this_mdb_file = Application.StartupPath + "\\lib\\hcd900line.mdb";
            this_language_file = Application.StartupPath + "\\lib\\Language.d";
            this_patch_path = Application.StartupPath + "\\lib\\";
            this_update_file = Application.StartupPath + "\\UpdateHCD900line.exe";

            official_img_path = Properties.Settings.Default.UpdateUrl + "data20/Image/";
            official_mdb_file = Properties.Settings.Default.UpdateUrl + "data20/hcd900line.mdb";
            official_jar_file = Properties.Settings.Default.UpdateUrl + "Hcd900a.jar";
            official_exe_file = Properties.Settings.Default.UpdateUrl + "data20/HCD900line.exe";
            official_jar_version_file = Properties.Settings.Default.UpdateUrl + "version.ini";
            official_exe_version_file = Properties.Settings.Default.UpdateUrl + "data20/exe_version.txt";
            ftp_img_path = Properties.Settings.Default.UpdateFtpUrl + "data20/Image/";
            official_patch_path = Properties.Settings.Default.UpdateUrl + "jar/";
            official_update_file = Properties.Settings.Default.UpdateUrl + "data20/UpdateHCD900line.exe";

         

            // Empty entries are skipped by the patch loop, so unused slots must be "" rather than
            // null.
            for (i=0;i<10;i++) patch_file[i]="";

            patch_file[0] = "commons-net-1.4.1.jar";



            user = "FTP_USER_PLACEHOLDER";
            password = "FTP_PASSWORD_PLACEHOLDER";
            // One client is used for every HTTP download below; calls run one after another on the
            // UI thread.
            WebClient client = new WebClient();


            // Failures here (unreachable server, non-numeric text) are swallowed, and the normal
            // jar check continues.
            try
            {
                version_tmp = client.DownloadString(official_exe_version_file);
                ver = version_tmp.Split('\n');
                // Split on '\n' leaves a trailing '\r' for CRLF files, which int.Parse accepts as
                // trailing whitespace.
                official_exe_ver = int.Parse(ver[0]);
                if (official_exe_ver > this_exe_ver)
                {
                    // The updater is saved next to the executable, started, and the process exits
                    // immediately, so none of the code below runs in that case.
                    client.DownloadFile(official_update_file, this_update_file);
                    Process process = new Process();
                    process.StartInfo.FileName = this_update_file;
                    process.Start();
                    System.Environment.Exit(0);
                }
            }
            catch
            {

            }

            // Any exception not caught by an inner handler lands in the offline branch below. That
            // covers a failed version download, an unparsable number, or a missing version.ini or
            // Language.d.
            try
            {
                Console.WriteLine("HCD900LINE檢查程序開始，請不要關閉視窗，檢查完成會自動關閉");
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("");
                //檢查是否有最新的jar
                version_tmp = client.DownloadString(official_jar_version_file);
                ver = version_tmp.Split('\n');
                // float.Parse uses the current culture, so the decimal separator in version.ini
                // must match it; for example, "2.5" is compared as 2.5 against the local value.
                official_jar_ver = float.Parse(ver[0]);

                string load_this_jar_ver = File.ReadAllText(this_jar_version_file);
                this_jar_ver = float.Parse(load_this_jar_ver);

                // Read whole, and matched exactly against 中文 further down; if this line is never
                // reached, language stays "" and the database and image section is skipped.
                language= File.ReadAllText(this_language_file);

                Console.WriteLine("HCD900LINE檢查版本...");
                Console.WriteLine("");
                Console.WriteLine("最新版本 " + official_jar_ver);
                Console.WriteLine("");
                Console.WriteLine("本機版本 " + this_jar_ver);
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("");

                // Example: remote 2.5 and local 2.4 trigger a download; equal values skip straight
                // to the integrity check.
                if (official_jar_ver > this_jar_ver)
                {
                    try
                    {
                        Console.WriteLine("下載最新版本中...");
                        // Downloading to tmp_file first means a failed transfer leaves the
                        // existing jar untouched before the overwriting copy.
                        client.DownloadFile(official_jar_file, tmp_file);
                        File.Copy(tmp_file, this_jar_file, true);
                        Console.WriteLine("OK");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        // version.ini is rewritten only after the copy succeeded, so a failed
                        // update leaves the old number and is retried on the next run.
                        new_ver[0] = Convert.ToString(official_jar_ver);
                        File.Delete(this_jar_version_file);
                        File.AppendAllLines(this_jar_version_file, new_ver);
                    }
                    catch
                    {
                        Console.WriteLine("下載失敗");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                }
              
                try
                {
                    //檢查jar檔案
                    FileInfo file = new FileInfo(this_jar_file);
                    // FileInfo.Length throws when the jar is absent, which sends control to the
                    // catch below that treats the jar as missing.
                    this_size = file.Length;

                    // A jar under 100000 bytes is treated as damaged and downloaded straight over
                    // itself.
                    if (this_size < 100000)
                    {
                        try
                        {
                            Console.WriteLine("JAR毀損，修復中...");
                            client.DownloadFile(official_jar_file, this_jar_file);
                            Console.WriteLine("OK");
                            Console.WriteLine("");
                        }
                        catch
                        {
                            Console.WriteLine("修復失敗，無法開啟HCD900LINE");
                            Console.WriteLine("");
                        }
                    }
                    // Launch happens even if the repair above failed.
                    Process start_process = new Process();

                    // cmd runs choice with a single Y option, default Y and a zero-second timeout,
                    // so it returns at once. The & then opens the quoted jar path, which cmd hands
                    // to its file association; no window is created.
                    start_process.StartInfo = new ProcessStartInfo("cmd.exe", "/C choice /C Y /N /D Y /T 0 & \"" + this_jar_file + "\"");
                    start_process.StartInfo.CreateNoWindow = true;
                    start_process.StartInfo.UseShellExecute = false;
                    start_process.Start();
                }
                catch
                {
                    // Reached when the jar is missing or the launch above threw; downloads the jar
                    // directly to its final path and tries once more to start it.
                    try
                    {
                        Console.WriteLine("JAR遺失，下載中...");
                        client.DownloadFile(official_jar_file, this_jar_file);
                        Console.WriteLine("OK");
                        Console.WriteLine("");

                        Process start_process = new Process();

                        start_process.StartInfo = new ProcessStartInfo("cmd.exe", "/C choice /C Y /N /D Y /T 0 & \"" + this_jar_file + "\"");
                        start_process.StartInfo.CreateNoWindow = true;
                        start_process.StartInfo.UseShellExecute = false;
                        start_process.Start();
                    }
                    catch
                    {
                        Console.WriteLine("下載失敗，無法開啟HCD900LINE");
                        Console.WriteLine("");
                    }
                }
                
            }
            catch
            {
              // Offline fallback: nothing is downloaded, and the existing jar is launched only if
              // it passes the same 100000-byte size test.
              Console.WriteLine("網路異常，無法檢查版本、資料庫");
              Console.WriteLine("");
                try
                {
                    //檢查jar檔案
                    FileInfo file = new FileInfo(this_jar_file);
                    this_size = file.Length;
                    if (this_size < 100000)
                    {
                        Console.WriteLine("JAR毀損，無法開啟HCD900LINE");
                        Console.WriteLine("");
                    }
                    else
                    {
                        Process start_process = new Process();

                        start_process.StartInfo = new ProcessStartInfo("cmd.exe", "/C choice /C Y /N /D Y /T 0 & \"" + this_jar_file + "\"");
                        start_process.StartInfo.CreateNoWindow = true;
                        start_process.StartInfo.UseShellExecute = false;
                        start_process.Start();
                    }



                }
                catch
                {
                    Console.WriteLine("JAR遺失，無法開啟HCD900LINE");
                    Console.WriteLine("");
                }
            }

            //檢查/下載patch
            for (i=0;i<10;i++)
            {
                // Only named slots are processed; currently slot 0 alone is filled.
                if (patch_file[i] != "")
                {
                    official_patch_file[i] = official_patch_path + patch_file[i];
                    this_patch_file[i] = this_patch_path + patch_file[i];
                    // Patches are fetched only when absent; an existing file is kept regardless of
                    // its size or content.
                    if (!File.Exists(this_patch_file[i]))
                    {
                        try
                        {
                            Console.WriteLine("下載補丁" + patch_file[i]);
                            client.DownloadFile(official_patch_file[i], this_patch_file[i]);
                            Console.WriteLine("OK");
                            Console.WriteLine("");
                        }
                        catch
                        {
                            Console.WriteLine("下載失敗");
                            Console.WriteLine("");
                            Console.WriteLine("");
                        }
                    }
                }
            }




            // Exact string comparison, so a Language.d with a trailing newline or spaces does not
            // match and the whole block is skipped.
            if (language == "中文")
            {

                // this_jar_ver still holds the value read before the jar update, so the database
                // and images are refreshed on the same run that upgraded the jar.
                if (official_jar_ver > this_jar_ver)
                {
                    try
                    {
                        Console.WriteLine("下載最新資料庫...");
                        // Same temp-then-copy pattern as the jar, reusing tmp_file, which
                        // DownloadFile overwrites.
                        client.DownloadFile(official_mdb_file, tmp_file);
                        File.Copy(tmp_file, this_mdb_file, true);
                        Console.WriteLine("OK");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                    catch
                    {
                        Console.WriteLine("下載失敗");
                        Console.WriteLine("");
                    }

                    try
                    {
                        // Lists the remote image folder over FTP to learn the file names, then
                        // downloads each name over HTTP from official_img_path.
                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftp_img_path);



                        request.Method = WebRequestMethods.Ftp.ListDirectory;


                        request.Credentials = new NetworkCredential(user, password);


                        FtpWebResponse response = (FtpWebResponse)request.GetResponse();


                        Stream responseStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(responseStream);
                        try
                        {
                            Console.WriteLine("下載最新圖庫...");
                            do
                            {

                                // ListDirectory returns one name per line; ReadLine yields null at
                                // the end, which also ends the do-while.
                                tmp = reader.ReadLine();
                                // Any name containing ".jpg" anywhere is taken; other entries are
                                // ignored.
                                if (tmp != null && tmp.Contains(".jpg"))
                                {
                                    this_img_file = this_img_path + tmp;

                                    // Listed names are only used if they resolve inside the local
                                    // image folder, and only files not yet present are downloaded;
                                    // existing images are never replaced here.
                                    if (IsInsideFolder(this_img_file, this_img_path) && File.Exists(this_img_file) == false)
                                    {
                                        try
                                        {
                                            official_img_file = official_img_path + tmp;

                                            Console.WriteLine(tmp + "下載中...");
                                            client.DownloadFile(official_img_file, this_img_file);
                                            Console.WriteLine("OK");
                                            Console.WriteLine("");
                                        }
                                        catch
                                        {
                                            Console.WriteLine("下載失敗");
                                            Console.WriteLine("");
                                        }
                                    }

                                }
                            } while (tmp != null);
                        }
                        catch
                        {
                            Console.WriteLine("下載失敗");
                            Console.WriteLine("");
                        }
                        // Reached only if the listing request succeeded; an exception earlier
                        // jumps past these closes to the outer catch.
                        reader.Close();
                        response.Close();
                    }
                    catch
                    {
                        Console.WriteLine("下載失敗");
                        Console.WriteLine("");
                    }

                }
                else
                {

                    // Versions are equal or unknown, so the database is checked by size instead of
                    // being refreshed.
                    try
                    {
                        //檢查資料庫
                        Console.WriteLine("檢查資料庫...");
                        FileInfo file = new FileInfo(this_mdb_file);
                        this_size=file.Length;
                       
                        // A database under 3000000 bytes is treated as damaged and downloaded
                        // directly over the existing file.
                        if (this_size < 3000000)
                        {
                            try
                            {
                                Console.WriteLine("資料庫毀損，修復中...");
                                client.DownloadFile(official_mdb_file, this_mdb_file);
                                Console.WriteLine("OK");
                                Console.WriteLine("");
                            }
                            catch
                            {
                                Console.WriteLine("資料庫修復失敗");
                                Console.WriteLine("");
                            }
                        }
                        else
                        {
                            Console.WriteLine("資料庫檢查完成");
                        }
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                    catch
                    {
                        Console.WriteLine("資料庫遺失");
                        // A missing database also makes FileInfo.Length throw, which leads here to
                        // a direct download.
                        try
                        {
                            Console.WriteLine("下載資料庫中...");
                            client.DownloadFile(official_mdb_file, this_mdb_file);
                            Console.WriteLine("OK");
                            Console.WriteLine("");
                        }
                        catch
                        {
                            Console.WriteLine("下載失敗");
                            Console.WriteLine("");
                            Console.WriteLine("");
                            Console.WriteLine("");
                        }

                    }

                    try
                    {
                        //檢查圖庫
                        Console.WriteLine("檢查圖庫...");
                        DirectoryInfo dir = new DirectoryInfo(this_img_path);
                        // Checks every file in the folder, not only .jpg names; a missing folder
                        // throws here and reports the folder as lost.
                        FileInfo[] allFile = dir.GetFiles();
                        this_count = allFile.Length;

                        for (i = 0; i < this_count; i++)
                        {

                            this_size = allFile[i].Length;
                            try
                            {
                                // Files under 3000 bytes are re-downloaded under the same name;
                                // per-file failures are ignored silently and the loop continues.
                                if (this_size < 3000)
                                {
                                    Console.WriteLine(allFile[i].Name+"毀損，修復中...");
                                    official_img_file = official_img_path + allFile[i].Name;
                                    this_img_file = this_img_path + allFile[i].Name;
                                    client.DownloadFile(official_img_file, this_img_file);
                                    Console.WriteLine("OK");
                                    Console.WriteLine("");
                                }

                            }
                            catch
                            {
                            }
                        }
                        Console.WriteLine("圖庫檢查完成");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                    catch
                    {
                        Console.WriteLine("圖庫資料夾遺失");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                    }
                }
            }
            Console.WriteLine("HCD900LINE檢查程序結束，即將關閉視窗");
            // Keeps the console output readable for three seconds before the form closes.
            Thread.Sleep(3000);
            this.Close();

        }

        /// <summary>
        /// Returns whether path, once resolved, lies strictly under folder. Example: folder
        /// C:\app\lib\Image\ with path C:\app\lib\Image\..\x.jpg resolves to C:\app\lib\x.jpg and
        /// fails.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                // GetFullPath collapses ".." segments and resolves relative parts, so the prefix
                // test works on the real location.
                string full = Path.GetFullPath(path);
                string baseFull = Path.GetFullPath(folder);
                // The trailing separator stops a sibling such as C:\app\lib\Image2\a.jpg from
                // matching the prefix C:\app\lib\Image.
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseFull += Path.DirectorySeparatorChar;
                // Case is ignored because Windows paths compare case-insensitively.
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Paths that GetFullPath cannot process, such as those with invalid characters,
                // count as outside the folder.
                return false;
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            String dllName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
            dllName = dllName.Replace(".", "_");
            if (dllName.EndsWith("_resources")) return null;
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());
            byte[] data = (byte[])rm.GetObject(dllName);
            return Assembly.Load(data);
        }
        /// <summary>
        /// 必要的設計工具變數。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
        internal enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008
        }
        /// <summary>
        /// 清除任何使用中的資源。
        /// </summary>
        /// <param name="disposing">如果應該處置受控資源則為 true，否則為 false。</param>
        protected override void Dispose(bool disposing)
        {
            // components is only set by designer-added components, so it may be null here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 設計工具產生的程式碼

        /// <summary>
        /// 此為設計工具支援所需的方法 - 請勿使用程式碼編輯器
        /// 修改這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(120, 0);
            this.Name = "Form1";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
