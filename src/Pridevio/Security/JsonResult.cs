/*
 * Subclass of ERet adding no members, used by CodeCla's error helpers.
 */
namespace Pridevio.Security
{
    class JsonResult : ERet
    {
    }
}
