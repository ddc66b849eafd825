/*
 * Holds one shared NLogger instance through which Sig logs every error.
 */
using Pridevio.Utils.NLog;

namespace Pridevio.Security
{
    class Globals
    {
        internal static NLogger logger = NLogger.GetInstance();
    }
}
