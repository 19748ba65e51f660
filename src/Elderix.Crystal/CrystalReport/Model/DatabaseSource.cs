/*
 * Database kinds, numbered from 1, so a default value of 0 matches no member.
 */
namespace Elderix.Crystal.Model
{
    public enum DatabaseSource
    {
        MsSql = 1,
        Hana = 2
    }
}
