/*
 * Shared string constants: a success code and dotted object identifiers that the signing and
 * encryption calls take as algorithm arguments.
 */
namespace Pridevio.Security
{
    class Consts
    {
        #region Consts

        #region Code
        public const string Success = "0";

        #endregion

        #region Algorithm

        /// <summary>
        /// SigSHA1 is the default for Sig's optional sigAlg parameters, and EncRC4 is the default
        /// encalg of Sig_Enc_SigFileAttach.
        /// </summary>
        public const string SigSHA1 = "1.3.14.3.2.26";

        public const string EncRC4 = "1.2.840.113549.3.4";

        #endregion

        #region OIDs

        public const string OidRSA = "1.2.840.113549.1.1.1";
        /// <summary>
        /// DSA
        /// </summary>
        public const string OidDSA = "1.2.840.10040.4.1";

        // SM系列国密算法
        public const string OidSM4 = "1.2.156.10197.1.104";
        public const string OidSM2 = "1.2.156.10197.1.301";
        public const string OidSM3 = "1.2.156.10197.1.401";
        public const string SM3withSM2 = "1.2.156.10197.1.501";
        public const string SHA1WithSM2 = "1.2.156.10197.1.502";
        public const string SHA256WithSM2 = "1.2.156.10197.1.503";
        public const string SM3withRSA = "1.2.156.10197.1.504";

        #endregion

        #endregion
    }
}
