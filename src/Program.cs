/*
 * Starts the updater window. The constants give the base address from which the version list and
 * each version's zip are downloaded, and the script name expected inside each extracted zip.
 */
using System;
using System.Windows.Forms;

namespace KaisukeUpdater
{
    static class Program
    {
        public const string ver_path = "http://update-server.example/kaisuke/";
        public const string ver_file = "verlist.txt";
        public const string sql_file = "update.sql";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

    }
}
