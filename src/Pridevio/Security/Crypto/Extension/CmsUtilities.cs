using System.IO;
using Org.BouncyCastle.Utilities.IO;

namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// BouncyCastle 的 CmsUtilities 为 internal，这里提供可访问的版本
    /// </summary>
    public class CmsUtilities
    {
        public static byte[] StreamToByteArray(Stream inStream)
        {
            return Streams.ReadAll(inStream);
        }
    }
}
