/*
 * An empty interface: implementing it requires no members at all.
 */
namespace Cyravo.CymeVo
{
    public interface INgvMessage
    {
    }
}
