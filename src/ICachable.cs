/*
 * Declares one Unload operation for objects that a cache can hold and release.
 */
namespace Cyravo.CymeVo
{
    public interface ICachable
    {
        void Unload();
    }
}
