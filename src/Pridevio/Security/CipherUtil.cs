/*
 * Decrypts a Base64 DER structure made of an algorithm OID followed by tagged algorithm
 * parameters. For the one supported OID, it first ensures a private key has been decrypted and
 * cached. It then passes the parameters and that key to sm.DevelopMsgSM4ECB and returns the result
 * as UTF-8 text. The cached key and the string it was derived from are static, so every caller
 * shares them.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using System;
using System.Security.Cryptography;
using System.Text;

using System.Security.Cryptography.X509Certificates;

using Pridevio.Entities;
using Pridevio.ErrorObject;
using Pridevio.Utils;
using Org.BouncyCastle.Crypto.Parameters;
using Pridevio.Security.Crypto.Extension;
using Pridevio.Security.Crypto;

namespace Pridevio.Security
{
    class CipherUtil
    {
       

        static SM sm = new SM();

        /// <summary>
        /// This holds the hex of the last decrypted private key and stays empty until the first
        /// decryption.
        /// </summary>
        static string _UJARECKP = "";

        //解出 _UJARECKP 的私钥
        static string _UJARECKPFrom = "";

        public static string DevelopMsgPKCS7(string encData,string privateKey="")
        {
            try
            {
                Asn1Sequence seq = Asn1Sequence.GetInstance(Base64.Decode(encData));

                // Fewer than two elements returns null, which is distinct from the empty string
                // returned for unsupported OIDs.
                if (seq == null || seq.Count < 2) return null;
                DerObjectIdentifier algId = DerObjectIdentifier.GetInstance(seq[0]);
                Asn1Sequence algparams =Asn1Sequence.GetInstance(Asn1TaggedObject.GetInstance(seq[1]).GetObject()); //核心业务


                // Any other OID returns string.Empty without decrypting anything.
                if (algId.Id == "1.2.156.10197.6.1.4.2.3")
                {
                    //20200205页面传值privateKey
                    DevelopAsymmetricPrivateKey(privateKey);


                    byte[] SKEY = sm.DevelopMsgSM4ECB(algparams, _UJARECKP, true); //根据私钥解密对称密钥

                    return System.Text.Encoding.UTF8.GetString(SKEY);
                }
                else
                {
                    return string.Empty; //其他加密方式的PKCS7格式
                }
            }
            catch (Exception e)
            {
                throw (e);
            }

        }


        /// <summary>
        /// 解析私钥
        /// </summary>
        /// <param name="pKey"></param>
        private static void DevelopAsymmetricPrivateKey(string pkey)
        {
            if (string.IsNullOrEmpty(pkey))
            {
            
                // An empty argument falls back to the configured key.
                pkey = UECfgs.NSCfg.UJASMKP; //私钥
            }
            //窗口传进的单位私钥和UJARECKP判断
            if (!string.IsNullOrEmpty(pkey) && (string.IsNullOrEmpty(_UJARECKP) || pkey != _UJARECKPFrom))
            {


                // Decryption runs only when nothing is cached or the key string differs from the
                // cached source. If both the argument and the configured key are empty, the
                // previous cache is kept.
                Asn1Sequence seq = Asn1Sequence.GetInstance(Base64.Decode(pkey));

                if (seq == null || seq.Count == 0) throw new Exception("PrivateKey Format is Invalid");

                // Tagged element 0 wraps a sequence of [ciphertext, IV].
                Asn1Sequence inpkey = Asn1Sequence.GetInstance(Asn1TaggedObject.GetInstance(seq[0]).GetObject());

                byte[] content = Asn1OctetString.GetInstance(inpkey[0]).GetOctets();
                byte[] iv = Asn1OctetString.GetInstance(inpkey[1]).GetOctets();

                byte[] rkey = Hex.Decode("YOUR_SM4_KEY_HEX");
                // _UJARECKPFrom is updated only after decryption succeeds, so a failure leaves the
                // previous pair intact.
                _UJARECKP = Hex.ToHexString(sm.SM4DecMsg(iv, rkey, content, "SM4/CBC/PKCS7Padding"));
                _UJARECKPFrom = pkey;
            }

      
        }


    }
}
