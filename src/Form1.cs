/*
 * Drives a one-shot update of the application from this form: the button starts a background
 * worker that stops the local mail service, reads config.xml into database settings and walks a
 * downloaded version list. Each version newer than version.txt is downloaded as a zip and
 * extracted over the current folder. Then, under a flag row in the shared database that lets only
 * one terminal proceed at a time, its update.sql is applied unless the database version already
 * covers it. Progress strings reach the text box through the worker, and the completion handler
 * reports the error, the already-current message or success. The service is started again at the
 * end whenever it was found.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading; 
using System.Windows.Forms;
using System.Xml.Serialization;

using Ionic.Zip;
using MySql.Data.MySqlClient;

namespace KaisukeUpdater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created from the run's connection string; its methods use their own connections,
        /// separate from con.
        /// </summary>
        DbUtil dbUtil;

        /// <summary>
        /// Set false on the first accepted click and never set back, so the worker is started at
        /// most once per form.
        /// </summary>
        private bool btn1_enable = true;
        /// <summary>
        /// Stays true unless some listed version is newer than the program version; it chooses the
        /// completion message.
        /// </summary>
        private bool update_none = true;
        /// <summary>
        /// True only while this instance holds the database update flag, so the error path releases
        /// only a flag it took.
        /// </summary>
        private bool sync_zone = false;

        private KaisukeConfig cfg;

        /// <summary>
        /// Shared connection opened for the whole run and used by the version and flag queries; it
        /// is closed in DoWork's finally.
        /// </summary>
        MySqlConnection con;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Relative file names resolve against the current directory, so config.xml is looked up
        /// where the updater runs.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            textBox1.Text = "サーバーや共有フォルダで複数人でかいすけを使っている場合は、いったん全て終了してからアップデートして下さい。\r\n\r\n";

            if (!File.Exists("config.xml"))
            {
                textBox1.Text += "かいすけと同じフォルダに設置して実行して下さい。";
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Rejects clicks once the worker has been started.
            if (!this.btn1_enable)
            {
                return;
            }

            // Without config.xml nothing starts and the button stays usable.
            if (!File.Exists("config.xml"))
            {
                return;
            }
           
            // Cleared before starting so a second click cannot call RunWorkerAsync while busy,
            // which would throw.
            this.btn1_enable = false;
            this.bgWorker1.RunWorkerAsync();
        }

        private void bgWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            //kaisukeサービスを停止して終了待ち
            bool sv_term;
            // "." targets the local machine, and the service is addressed by its display name.
            System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("Kaisuke Mail Service", ".");
            
            // Reading ServiceName resolves the controller against the installed services; if that
            // throws, the service is treated as absent and is neither stopped now nor started
            // later.
            try
            {
                sv_term = (sc.ServiceName == "kmaild");
            }
            catch (Exception)
            {
                sv_term = false;
            }

            // Waiting for Stopped makes the downloads and extraction below begin only after the
            // service has fully stopped.
            if((sv_term)&&(sc.CanStop))
            {
                sc.Stop();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
            }

            // configを読み込んでDB接続
            XmlSerializer x = new XmlSerializer(typeof(KaisukeConfig));
            using (FileStream f = new FileStream("config.xml", FileMode.Open))
            {
                this.cfg = x.Deserialize(f) as KaisukeConfig;
            }

            // Maps DbParam4 to server, DbParam2 to user id, DbParam3 to password and DbParam1 to
            // database.
            string conStr = string.Format("server={0};user id={1};password={2};database={3}", this.cfg.DbParam4, this.cfg.DbParam2, this.cfg.DbParam3, this.cfg.DbParam1);
            this.con = new MySqlConnection(conStr);

            if (this.dbUtil == null)
            {
                this.dbUtil = new DbUtil(conStr);
            }
            
            this.bgWorker1.ReportProgress(0, "アップデートの有無を確認中\r\n");
            
            // 現Verと最新Verを取得して比較
            try
            {
                this.con.Open();

                // The program version is read once and is not reread inside the loop, so every
                // list entry is compared with this value.
                int pgVer = GetPgVer();
                this.bgWorker1.ReportProgress(0, string.Format("現在のVer：{0}\r\n", pgVer));

                string[] list = GetUpdateVerList();
                // Entries are handled in file order. Example: with program version 3 and list 2,
                // 3, 4, versions 2 and 3 are skipped and only 4 is downloaded and applied. An
                // entry that is not an integer makes int.Parse throw and ends the run.
                for (int i = 0; i < list.Length; i++)
                {
                    if (int.Parse(list[i]) <= pgVer)
                    {
                        this.bgWorker1.ReportProgress(0, string.Format("Ver.{0}をスキップ\r\n", list[i]));
                        continue;
                    }

                    this.bgWorker1.ReportProgress(0, string.Format("Ver.{0}を適用中\r\n", list[i]));
                    this.update_none = false;

                    //最新Verのzipを取得し解凍
                    string fileName = list[i] + ".zip";
                    WebClient wc = new WebClient();
                    wc.DownloadFile(Program.ver_path + fileName, fileName);
                    wc.Dispose();
                    ZipFile zf = new ZipFile(fileName);
                    zf.ExtractAll(@".\", ExtractExistingFileAction.OverwriteSilently);
                    zf.Dispose();
                    File.Delete(fileName);
                                        
                    //他端末のDB更新の待ちゲート
                    while (this.GetUpdateSyncFlag() || !this.SetUpdateSyncFlag(true))
                    {
                        // Waits while another terminal holds the flag or this terminal's
                        // conditional set loses a race, polling once per second; leaving the loop
                        // means this instance holds the flag.
                        Thread.Sleep(1000);
                    }

                    //同期zoneへ

                    //DatabaseVerを取得して比較
                    int dbVer = GetDbVer();

                    // If the database is already at this version or later, the script is not run
                    // again. The extracted update.sql is deleted unused so it cannot be picked up
                    // with a later version, and the flag is released.
                    if (int.Parse(list[i]) <= dbVer)
                    {
                        if (File.Exists(Program.sql_file)) File.Delete(Program.sql_file);
                        this.SetUpdateSyncFlag(false);
                        continue;
                    }

                    //update.sql実行
                    if (File.Exists(Program.sql_file))
                    {
                        // UpdateDB deletes update.sql after reading it, so each extracted script
                        // runs at most once.
                        UpdateDB();
                    }
                    // Released after the script so a waiting terminal can go on to its own version
                    // check.
                    this.SetUpdateSyncFlag(false);
                }
            }
            catch (Exception)
            {
                // Releases the flag only if this instance holds it, then rethrows so the worker
                // reports the error.
                if (this.sync_zone) this.SetUpdateSyncFlag(false);
                throw;
            }
            finally
            {
                // Runs on both success and failure, after any flag release above.
                this.con.Close();

                if (sv_term)
                {
                    sc.Start();
                }
            }
        }

        private void bgWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker raises this on the thread that started it, so the text box is updated
            // from the UI thread.
            this.textBox1.Text += (string)e.UserState;
        }

        private void bgWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error carries any exception thrown out of DoWork, and its full text is appended.
            if (e.Error != null)
            {
                textBox1.Text += e.Error.ToString();
            }
            else if (this.update_none)
            {
                textBox1.Text += "お使いのかいすけは最新の状態です。";
            }
            else
            {
                textBox1.Text += "アップデート完了";
            }
        }

        //pgフォルダのVerを返す
        private int GetPgVer()
        {
            // A missing version.txt counts as version 0, so every positive listed version is
            // applied.
            int PgVer = 0;

            if (!File.Exists("version.txt"))
            {
                this.bgWorker1.ReportProgress(0, "version.txtがありません。\r\n");
                return PgVer;
            }
            using (var sr = new StreamReader("version.txt"))
            {
                // The whole file content is parsed, and int.Parse accepts surrounding whitespace
                // such as a trailing newline.
                PgVer = int.Parse(sr.ReadToEnd());
            }


            return PgVer;
        }

        //dbのVerを返す
        private int GetDbVer()
        {
            MySqlDataReader dr;
            // On first use this creates the version table with row id 1 holding 0 and returns 0,
            // so an untracked database receives every newer script.
            dr = new MySqlCommand("show tables like 'version'",this.con).ExecuteReader();

            if (!dr.Read())
            {
                dr.Close();

                new MySqlCommand("CREATE TABLE `version` (\r\n `id` INT NOT NULL AUTO_INCREMENT,\r\n `text` VARCHAR(8) NOT NULL DEFAULT '',\r\n PRIMARY KEY (`id`)\r\n)",this.con).ExecuteNonQuery();
                new MySqlCommand("insert into version(id,text) values (1,0)",this.con).ExecuteNonQuery();
                return 0;
            }
            else
            {
                dr.Close();
            }


            // The version is stored as text and parsed back to an integer.
            dr = new MySqlCommand("select text from version where id=1",this.con).ExecuteReader();
            dr.Read();
            int DbVer = int.Parse( dr[0].ToString());
            dr.Close();

            return DbVer;
        }

        //最新verの一覧を取得
        private string[] GetUpdateVerList()
        {
            // Downloads verlist.txt into the working folder, reads it whole and deletes the local
            // copy.
            WebClient wc = new WebClient();
            wc.DownloadFile(Program.ver_path + Program.ver_file, Program.ver_file);
            wc.Dispose();

            string Lists;
            using(var sr = new StreamReader(Program.ver_file))
            {
                Lists = sr.ReadToEnd();
            }

            File.Delete(Program.ver_file);

            string[] splitStr = { "\r\n" };
            // Splits only on CRLF; with None, empty entries are kept.
            return Lists.Split(splitStr, StringSplitOptions.None);
        }

        //update.sqlを実行
        private void UpdateDB()
        {
            // Reads update.sql and deletes it before executing anything, so a failing statement
            // leaves no script behind.
            string file;
            using (var sr = new StreamReader(Program.sql_file))
            {
                file = sr.ReadToEnd();
            }
            File.Delete(Program.sql_file);

            string[] separator = { ";" };
            // Statements are separated by semicolons, so a semicolon inside a statement's text
            // splits it; each piece is trimmed and blank pieces are skipped.
            string[] lines = file.Split(separator, StringSplitOptions.None);
            string[] splitSpace = { " " };

            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();

                if (lines[i] == "") continue;
                
                //指定テーブルの有無による分岐
                if (lines[i].StartsWith("exist-tbl"))
                {
                    // The directive form is exist-tbl <table> true|false, separated by single
                    // spaces, and the statement after it runs only when the table's existence
                    // matches. Example: exist-tbl users false; CREATE TABLE users (...); creates
                    // users only if it is missing.
                    string[] cond = lines[i].Split(splitSpace, StringSplitOptions.None);
                    bool ext = dbUtil.ExistTbl(cond[1]);

                    if (cond[2] == "true")
                    {
                        if (ext)
                        {
                            dbUtil.ExecuteNonQuery(lines[i + 1]);
                        }
                    }
                    if(cond[2] == "false")
                    {
                        if (!ext)
                        {
                            dbUtil.ExecuteNonQuery(lines[i + 1]);
                        }
                    }
                    // Skips the guarded statement whether or not it ran, including when the last
                    // token is neither true nor false.
                    i++;
                    continue;
                }
                
                //指定フィールドの有無による分岐
                if (lines[i].StartsWith("exist-clm"))
                {
                    // exist-clm <table> <column> true|false guards the next statement the same way
                    // on a column's existence.
                    string[] cond = lines[i].Split(splitSpace, StringSplitOptions.None);
                    bool ext = dbUtil.ExistClm(cond[1], cond[2]);

                    if (cond[3] == "true")
                    {
                        if (ext)
                        {
                            dbUtil.ExecuteNonQuery(lines[i + 1]);
                        }
                    }
                    if (cond[3] == "false")
                    {
                        if (!ext)
                        {
                            dbUtil.ExecuteNonQuery(lines[i + 1]);
                        }
                    }
                    i++;
                    continue;
                }

                // Any other piece runs as a plain statement through DbUtil's own connection.
                dbUtil.ExecuteNonQuery(lines[i]);
            }
        }

        /// <summary>
        /// Returns true while the flag row holds 1 or is missing, and creates the upd_sync table
        /// with flag 0 on first use.
        /// </summary>
        private bool GetUpdateSyncFlag()
        {
            MySqlDataReader dr;
            dr = new MySqlCommand("show tables like 'upd_sync'", this.con).ExecuteReader();

            if (!dr.Read())
            {
                dr.Close();

                new MySqlCommand("CREATE TABLE `upd_sync` (\r\n `id` INT NOT NULL,\r\n `flag` INT NOT NULL DEFAULT 0,\r\n PRIMARY KEY (`id`)\r\n)", this.con).ExecuteNonQuery();
                new MySqlCommand("insert into upd_sync(id) values (1)", this.con).ExecuteNonQuery();
            }
            else
            {
                dr.Close();
            }

            dr = new MySqlCommand("select flag from upd_sync where id=1", this.con).ExecuteReader();
            bool ret;
            if (dr.Read())
            {
                ret = (dr[0].ToString() == "1");
            }
            else
            {
                ret = true;
            }
            dr.Close();

            return ret;
        }

        /// <summary>
        /// Acts as a compare-and-set across terminals sharing the database. Setting updates only a
        /// row whose flag is 0, so when terminals race, only the one whose update changes the row
        /// gets true. Clearing always returns false and marks sync_zone false.
        /// </summary>
        private bool SetUpdateSyncFlag(bool f)
        {
            // Creates the table when it is absent, as GetUpdateSyncFlag does, so either method may
            // be called first.
            MySqlDataReader dr;
            dr = new MySqlCommand("show tables like 'upd_sync'", this.con).ExecuteReader();

            if (!dr.Read())
            {
                dr.Close();

                new MySqlCommand("CREATE TABLE `upd_sync` (\r\n `id` INT NOT NULL,\r\n `flag` INT NOT NULL DEFAULT 0,\r\n PRIMARY KEY (`id`)\r\n)", this.con).ExecuteNonQuery();
                new MySqlCommand("insert into upd_sync(id) values (1)", this.con).ExecuteNonQuery();
            }
            else
            {
                dr.Close();
            }

            //他端末が立てていれば立てずにfalseを返す
            this.sync_zone = (new MySqlCommand(f ? "update upd_sync set flag=1 where id=1 and flag=0" : "update upd_sync set flag=0 where id=1", this.con).ExecuteNonQuery() > 0) && f;
            return this.sync_zone;
        }
    }
}
