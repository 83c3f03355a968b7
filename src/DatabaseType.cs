/*
 * Lists the database kinds a configuration can name in its DbType setting.
 */
namespace KaisukeUpdater
{
    public enum DatabaseType
    {
        MS_Access,
        SQLServer,
        MySQL,
        SQLite
    }
}
