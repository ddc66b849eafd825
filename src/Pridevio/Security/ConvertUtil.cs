/*
 * Switches off warning CS1591 and declares an empty internal class, ConvertUtil.
 */
#pragma warning disable CS1591

namespace Pridevio.Security
{
    class ConvertUtil
    {
    }
}
