/*
 * String constants naming SM4 and its ECB transformation without padding.
 */
namespace Pridevio.Security
{
    class SM4_128
    {
        public const string ALGORITHM = "SM4";

        public const string DEFAULT_ECB_MODE_NOPADDING = "SM4/ECB/NoPadding";
    }
}
