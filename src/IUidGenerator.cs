/*
 * Declares a single operation that returns a new unique id as a string.
 */
namespace Cyravo.CymeVo
{
    public interface IUidGenerator
    {
        string GetNewUId();
    }
}
