/*
 * Result payload of Sig.CheckFileType, which sets exactly one flag true.
 */
namespace Pridevio.Security
{
    class FileType
    {
        public bool IsSigFile { get; set; }
        public bool IsEncFile { get; set; }
    }
}
