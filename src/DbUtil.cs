/*
 * Runs MySQL existence checks and single statements for the scripted database update. Each call
 * opens its own connection from the stored connection string and closes it before returning. The
 * existence checks report true when the server's SHOW query returns at least one row, and the
 * caller uses that to decide whether a guarded statement runs.
 */
using System;
using System.Windows.Forms;

using MySql.Data.MySqlClient;

namespace KaisukeUpdater
{
    class DbUtil
    {
        /// <summary>
        /// Connection string built from config.xml; every method opens a fresh connection with it.
        /// </summary>
        private string conStr;

        public DbUtil(string ConStr)
        {
            this.conStr = ConStr;
        }

        public bool ExistTbl(string tbl)
        {
            // Passes the name as a LIKE pattern to SHOW TABLES in the current database; any
            // returned row counts as existing.
            MySqlConnection mc;
            mc = new MySqlConnection(conStr);
            mc.Open();

            MySqlCommand cmd = new MySqlCommand("show tables like @tbl", mc);
            cmd.Parameters.AddWithValue("@tbl", tbl);
            MySqlDataReader dr = cmd.ExecuteReader();
            bool ret = dr.Read();
            dr.Close();

            mc.Close();

            return ret;
        }
        public bool ExistClm(string tbl, string clm)
        {
            MySqlConnection mc;
            mc = new MySqlConnection(conStr);
            mc.Open();

            // Table names cannot be bound as parameters, so the name is backtick-quoted: outer
            // backticks are trimmed and inner ones doubled, e.g. my`tbl becomes `my``tbl`, and
            // null becomes an empty name.
            string quotedTbl = "`" + (tbl ?? "").Trim('`').Replace("`", "``") + "`";
            MySqlCommand cmd = new MySqlCommand(string.Format("SHOW COLUMNS FROM {0} LIKE @clm", quotedTbl), mc);
            cmd.Parameters.AddWithValue("@clm", clm);
            MySqlDataReader dr = cmd.ExecuteReader();
            bool ret = dr.Read();
            dr.Close();

            mc.Close();

            return ret;
        }

        /// <summary>
        /// Statement text runs as given; the connection is closed even when execution throws, and
        /// the exception still propagates.
        /// </summary>
        public void ExecuteNonQuery(string sql)
        {
            MySqlConnection mc;
            mc = new MySqlConnection(conStr);
            mc.Open();

            MySqlCommand mcm = new MySqlCommand(sql, mc);
            try
            {
                mcm.ExecuteNonQuery();
            }
            finally
            {
                mc.Close();
            }
        }

    }
}
