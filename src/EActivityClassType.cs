/*
 * Enumerates activity class kinds; Unknown is -1, so Production through Maintenance take values 0
 * to 3.
 */
namespace Cyravo.CymeVo
{
    public enum EActivityClassType
    {
        Unknown = -1,
        Production,
        Admin,
        Method,
        Maintenance
    }
}
