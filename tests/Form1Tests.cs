/*
 * Drives Form1 end to end: a shared fixture starts a Python stub server over a temp root and
 * routes web traffic to it through the default proxy. Before each test, the constructor empties a
 * working folder, makes it the current directory and recreates the kaisuke MySQL database. Tests
 * seed the folder with Install and publish a version list and zips with Publish. They then open
 * the form and click button1, pump the message loop until the text box reports an end state, and
 * check files and tables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

using Ionic.Zip;
using MySql.Data.MySqlClient;
using Xunit;

namespace KaisukeUpdater.Tests
{
    // stubs/update_server.py を更新サーバーの代わりに起動し、WebClient をそこへ向ける
    public class UpdateServer : IDisposable
    {
        /// <summary>
        /// Four directories above the running assembly's base directory, so it depends on where the
        /// tests are built.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// A fixed temp folder that is never cleared, so zips from earlier tests stay; Publish
        /// rewrites verlist.txt each time.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "kaisuke-server");
        private readonly Process server;

        public UpdateServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "kaisuke"));
            // Passes the script path, the served root and port 8765; UseShellExecute must be false
            // to redirect standard output.
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}/update_server.py\" \"{1}\" 8765", Stubs, Root)) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub prints its first line, used as a ready signal so no request
            // races the server's startup.
            server.StandardOutput.ReadLine();
            // Every WebRequest that uses the default proxy, whatever its host, now goes to the
            // stub.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:8765");
        }

        public void Dispose()
        {
            // Kills the process without waiting for it to exit.
            server.Kill();
        }
    }

    // プログラムはカレントフォルダで動くので、全テストをこの 1 クラスで順に実行する
    public class Form1Tests : IClassFixture<UpdateServer>
    {
        /// <summary>
        /// Used by Sql and by the competing connection in the sync-flag test.
        /// </summary>
        private const string ConStr = "server=localhost;user id=kaisuke;password=kaisuke;database=kaisuke";
        private readonly UpdateServer server;

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before every test; tests in one class
        /// run one at a time, which the shared current directory needs.
        /// </summary>
        public Form1Tests(UpdateServer server)
        {
            this.server = server;
            string work = Path.Combine(Path.GetTempPath(), "kaisuke-work");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            Environment.CurrentDirectory = work;
            // The kaisuke database must already exist before the first test, since DROP runs
            // first.
            Sql("DROP DATABASE kaisuke; CREATE DATABASE kaisuke");
        }

        [Fact]
        public void OpenWithoutConfigAsksForTheFolderAndClickStartsNothing()
        {
            Form1 form = Open();
            Assert.Contains("いったん全て終了してからアップデートして下さい。", Text(form));
            Assert.Contains("かいすけと同じフォルダに設置して実行して下さい。", Text(form));

            ((Button)form.Controls["button1"]).PerformClick();
            // A predicate that is never true just handles messages for the full second.
            Pump(() => false, 1);
            Assert.DoesNotContain("アップデートの有無を確認中", Text(form));
        }

        [Fact]
        public void UpdateAppliesNewerReleasesOnceAndThenSkipsThem()
        {
            Install();
            Publish("1\r\n2\r\n3",
                "exist-tbl item true;\r\nCREATE TABLE wrong1 (id INT);\r\nexist-tbl item false;\r\nCREATE TABLE item (id INT);\r\n" +
                "exist-clm item name true;\r\nCREATE TABLE wrong2 (id INT);\r\nexist-clm item name false;\r\nALTER TABLE item ADD name VARCHAR(8);\r\n" +
                "update version set text='2' where id=1;",
                "exist-tbl item false;\r\nCREATE TABLE wrong3 (id INT);\r\nexist-tbl item true;\r\nINSERT INTO item VALUES (1, 'a');\r\n" +
                "exist-clm item name false;\r\nCREATE TABLE wrong4 (id INT);\r\nexist-clm item name true;\r\nUPDATE item SET name='b';\r\n" +
                "update version set text='3' where id=1;");

            Assert.Contains("アップデート完了", Update(Open()));
            Assert.Equal("3", File.ReadAllText("version.txt"));
            // Neither script creates version or upd_sync, so the updater is expected to make both.
            Assert.Equal("item,upd_sync,version", Sql("SELECT GROUP_CONCAT(table_name ORDER BY table_name) FROM information_schema.tables WHERE table_schema='kaisuke'"));
            Assert.Equal("b", Sql("SELECT name FROM item WHERE id=1"));
            Assert.Equal("3", Sql("SELECT text FROM version WHERE id=1"));
            // A successful run must leave the flag back at 0.
            Assert.Equal("0", Sql("SELECT flag FROM upd_sync WHERE id=1"));

            string again = Update(Open());
            // version.txt is now 3, so every listed version, including 1 with no zip, is reported
            // skipped.
            Assert.Contains("Ver.1をスキップ\r\nVer.2をスキップ\r\nVer.3をスキップ\r\n", again);
            Assert.Contains("最新の状態です", again);
        }

        [Fact]
        public void ReleaseAlreadyInTheDatabaseUnpacksFilesButDropsItsUpdateSql()
        {
            Install();
            // The database already says 2 while version.txt says 1.
            Sql("CREATE TABLE version (id INT NOT NULL, text VARCHAR(8) NOT NULL, PRIMARY KEY (id)); INSERT INTO version VALUES (1, '2')");
            Publish("2", "CREATE TABLE two (id INT);");

            Assert.Contains("アップデート完了", Update(Open()));
            Assert.Equal("2", File.ReadAllText("version.txt"));
            Assert.False(File.Exists("update.sql"));
            // The zip is unpacked, but its update.sql is removed and never run, so table two is
            // absent.
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='kaisuke' AND table_name='two'"));
        }

        [Fact]
        public void UpdateWaitsWhileAnotherTerminalHoldsTheSyncFlag()
        {
            Install();
            // Flag 1 stands for another terminal that is mid-update.
            Sql("CREATE TABLE upd_sync (id INT NOT NULL, flag INT NOT NULL DEFAULT 0, PRIMARY KEY (id)); INSERT INTO upd_sync VALUES (1, 1)");
            Publish("2", "update version set text='2' where id=1;");

            Form1 form = Open();
            ((Button)form.Controls["button1"]).PerformClick();
            Pump(() => false, 3);
            Assert.Contains("Ver.2を適用中", Text(form));
            Assert.DoesNotContain("アップデート完了", Text(form));
            // No version table yet proves no script ran while waiting.
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='kaisuke' AND table_name='version'"));

            // Clearing the flag lets the waiting run go on.
            Sql("UPDATE upd_sync SET flag=0 WHERE id=1");
            Pump(() => Done(form), 60);
            Assert.Contains("アップデート完了", Text(form));
            Assert.Equal("2", Sql("SELECT text FROM version WHERE id=1"));
            Assert.Equal("0", Sql("SELECT flag FROM upd_sync WHERE id=1"));

            // 他端末が、この端末のフラグの確認から設定までの間にフラグを立てる
            Publish("2\r\n3", "update version set text='3' where id=1;");
            form = Open();
            using (var other = new MySqlConnection(ConStr))
            {
                other.Open();
                // The uncommitted UPDATE holds the row lock on upd_sync id 1.
                MySqlTransaction tx = other.BeginTransaction();
                new MySqlCommand("UPDATE upd_sync SET flag=1 WHERE id=1", other, tx).ExecuteNonQuery();
                ((Button)form.Controls["button1"]).PerformClick();
                // Waits up to 30 s until exactly one statement starting with "update upd_sync"
                // shows in processlist, meaning the updater is blocked on the lock. The test's own
                // SELECT does not match.
                Pump(() => Sql("SELECT COUNT(*) FROM information_schema.processlist WHERE info LIKE 'update upd_sync%'") == "1", 30);
                // Once committed, the flag is 1, and the tests expect the unblocked updater to
                // wait rather than apply version 3.
                tx.Commit();
            }
            Pump(() => false, 3);
            Assert.DoesNotContain("アップデート完了", Text(form));
            Assert.Equal("2", Sql("SELECT text FROM version WHERE id=1"));
            Sql("UPDATE upd_sync SET flag=0 WHERE id=1");
            Pump(() => Done(form), 60);
            Assert.Equal("3", Sql("SELECT text FROM version WHERE id=1"));
        }

        [Fact]
        public void DatabaseErrorsAreShownAndReleaseTheSyncFlag()
        {
            // Only DbParam3 changes, from kaisuke to wrong; the test expects this to give an
            // access-denied error.
            File.WriteAllText("config.xml", File.ReadAllText(Path.Combine(UpdateServer.Stubs, "config.xml")).Replace("<DbParam3>kaisuke<", "<DbParam3>wrong<"));
            string text = Update(Open());
            Assert.Contains("Access denied for user 'kaisuke'", text);
            Assert.DoesNotContain("最新の状態です", text);

            // Resets version.txt to 1 so release 2 counts as newer again.
            Install();
            Publish("2", "CREATE TABLE bad (;");
            text = Update(Open());
            Assert.Contains("MySql.Data.MySqlClient.MySqlException", text);
            Assert.DoesNotContain("アップデート完了", text);
            // The failed script must still release the sync flag.
            Assert.Equal("0", Sql("SELECT flag FROM upd_sync WHERE id=1"));

            // 条件の true/false が抜けた update.sql
            Install();
            Publish("2", "exist-tbl bad;\r\nCREATE TABLE bad (id INT);");
            Assert.Contains("IndexOutOfRangeException", Update(Open()));
            Assert.Equal("0", Sql("SELECT flag FROM upd_sync WHERE id=1"));
        }

        // かいすけのフォルダ: サンプルの config.xml と Ver.1 の version.txt
        private static void Install()
        {
            // Overwrite is needed because tests install again within one run.
            File.Copy(Path.Combine(UpdateServer.Stubs, "config.xml"), "config.xml", true);
            File.WriteAllText("version.txt", "1");
        }

        // verlist.txt と、末尾の版から順に version.txt と update.sql を収めた zip を置く
        private void Publish(string verlist, params string[] updateSqls)
        {
            string dir = Path.Combine(server.Root, "kaisuke");
            File.WriteAllText(Path.Combine(dir, "verlist.txt"), verlist);
            // Splits on CRLF only, so a list using bare LF would count as one version.
            string[] vers = verlist.Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 0; i < updateSqls.Length; i++)
            {
                // Scripts map to the last entries: for "1\r\n2\r\n3" with two scripts, i=0 gives
                // vers[1]="2" and i=1 gives "3"; there must not be more scripts than versions.
                string ver = vers[vers.Length - updateSqls.Length + i];
                using (var zip = new ZipFile())
                {
                    zip.AddEntry("version.txt", ver);
                    zip.AddEntry("update.sql", updateSqls[i]);
                    zip.Save(Path.Combine(dir, ver + ".zip"));
                }
            }
        }

        // Program.Main と同じ設定でフォームを表示する
        private static Form1 Open()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 form = new Form1();
            form.Show();
            // Handles messages queued by showing the form before the test reads the text box.
            Application.DoEvents();
            return form;
        }

        private static string Update(Form1 form)
        {
            ((Button)form.Controls["button1"]).PerformClick();
            // Up to 60 s for completion, up to date or an exception.
            Pump(() => Done(form), 60);
            // A short pause and one more pump let text written just after the end message reach
            // the box.
            Thread.Sleep(200);
            Application.DoEvents();
            return Text(form);
        }

        private static bool Done(Form form)
        {
            // Matching "Exception" lets error runs end the wait early.
            return Text(form).Contains("アップデート完了") || Text(form).Contains("最新の状態です") || Text(form).Contains("Exception");
        }

        private static void Pump(Func<bool> until, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Checks the predicate before each pass, polling every 20 ms. On timeout it returns
            // quietly, so callers assert afterwards.
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static string Text(Form form)
        {
            return form.Controls["textBox1"].Text;
        }

        private static string Sql(string sql)
        {
            using (var con = new MySqlConnection(ConStr))
            {
                con.Open();
                // Opens a fresh connection per call, so it sees only committed data.
                // Convert.ToString turns a null or DBNull result, as from non-query statements,
                // into "".
                return Convert.ToString(new MySqlCommand(sql, con).ExecuteScalar());
            }
        }
    }
}
