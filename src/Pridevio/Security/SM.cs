/*
 * Provides SM-series cryptography on top of BouncyCastle: a digital envelope for byte content, SM4
 * encryption and decryption of strings, and SM3 hashing. EnvelopFileSM4 gets a fresh key and IV
 * from GenerateIVAndKey and encrypts the content through SM4EnDeMsg. It then encrypts the key with
 * SM2Utils under the recipient certificate's EC public key and assembles the DER structure around
 * both by hand. SM4EncMsg and SM4DecMsg are hex/ASCII string front ends to the same SM4EnDeMsg and
 * call it without an IV. The class keeps no state.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Cms;
using System.IO;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.Pkcs;
using EvteNo.SM;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Digests;
namespace Pridevio.Security
{
    public class SM
    {

        /// <summary>
        /// Returns the DER bytes of a ContentInfo whose explicit [0] content is an enveloped-data
        /// sequence made of a version, a set with one recipient entry, and the encrypted-content
        /// sequence. Exceptions are rethrown, and null comes back only if writing the output fails.
        /// </summary>
        public static byte[] EnvelopFileSM4(byte[] filebytes, string encbase64 )
        {
            try
            {
                X509Certificate cert = BCUtil.ConvertToX509Certificate(encbase64);
                // Q.GetEncoded() yields the recipient's public point as bytes, which
                // SM2Utils.Encrypt takes below. The cast throws InvalidCastException if the
                // certificate key is not an EC key.
                byte[] recPublicKey = ((ECPublicKeyParameters)cert.GetPublicKey()).Q.GetEncoded();
                // Reads the certificate extension with this OID and parses its inner octets as a
                // SubjectKeyIdentifier; those identifier bytes name the recipient inside the
                // envelope.
                X509Extension ext = cert.CertificateStructure.TbsCertificate.Extensions.GetExtension(new DerObjectIdentifier("2.5.29.14"));
                byte[] extBytes = null;
                if (ext != null)
                {
                    extBytes = ext.Value.GetOctets();
                }
                Asn1Object obj = null;
                using (Asn1InputStream ais = new Asn1InputStream(extBytes))
                {
                    obj = ais.ReadObject();
                }
                SubjectKeyIdentifier recSKI = SubjectKeyIdentifier.GetInstance(obj);

               
                //生成对称密钥KEY，IV
                byte[] iv = null;
                byte[] key = null;
                // A new 16-byte key and 16-byte IV are drawn on every call, so two envelopes of
                // the same bytes differ.
                GenerateIVAndKey(out iv, out key);

                //EnvelopedData
                SM sm = new SM();
                // CBC with PKCS7 padding rounds the ciphertext up to the next multiple of 16
                // bytes, adding a full block when the input is already aligned: 20 bytes become
                // 32, and 32 become 48.
                byte[] encedBytes = sm.SM4EnDeMsg(filebytes, key, iv, "SM4/CBC/PKCS7Padding", true);

                //加密对称密钥
                Asn1EncodableVector PublicKeyAlVector = new Asn1EncodableVector();
                PublicKeyAlVector.Add(new DerObjectIdentifier("1.2.156.10197.1.301.3"));
                PublicKeyAlVector.Add(DerNull.Instance);
                //SM2 Encrypt
                byte[] SM2EncBytes = EvteNo.SM.SM2Utils.Encrypt(recPublicKey, key);
             
              


                //vector RecipientIdentifier EncryptedKey
                Asn1EncodableVector RecipientIdentifiersKeyVector = new Asn1EncodableVector();
                // The recipient entry is, in order, version 2, the key identifier under an
                // implicit [0] tag, the key-encryption algorithm sequence (OID plus NULL), and the
                // SM2-encrypted session key as an octet string.
                RecipientIdentifiersKeyVector.Add(new DerInteger(2));
                RecipientIdentifiersKeyVector.Add(new DerTaggedObject(false, 0, new DerOctetString(recSKI.GetKeyIdentifier())));
                RecipientIdentifiersKeyVector.Add(new DerSequence(PublicKeyAlVector));
                RecipientIdentifiersKeyVector.Add(new DerOctetString(SM2EncBytes));

                Asn1EncodableVector RecipientIdentifiersVector = new Asn1EncodableVector();
                RecipientIdentifiersVector.Add(new DerObjectIdentifier(Consts.OidSM4));
                // The content algorithm carries the IV as its parameter, so a reader takes the IV
                // from here, not from the ciphertext.
                RecipientIdentifiersVector.Add(new DerOctetString(iv));
                //encecdata
                Asn1EncodableVector vectorEncDatas = new Asn1EncodableVector();
                vectorEncDatas.Add(new DerObjectIdentifier("1.2.156.10197.6.1.4.2.1"));
                vectorEncDatas.Add(new DerSequence(RecipientIdentifiersVector));

                // The encrypted content goes under an implicit [0] tag, after the content type and
                // the algorithm sequence.
                vectorEncDatas.Add(new DerTaggedObject(false, 0, new DerOctetString(encedBytes)));
                //vector SenvedData
                Asn1EncodableVector vectorEnvelopedData = new Asn1EncodableVector();
                // The order in which elements are added to the vector is the encoding order, so
                // these three must stay in this sequence.
                vectorEnvelopedData.Add(new DerInteger(2));
                vectorEnvelopedData.Add(new DerSet(new DerSequence(RecipientIdentifiersKeyVector)));//
                vectorEnvelopedData.Add(new DerSequence(vectorEncDatas));//encData

                Asn1EncodableVector vectorContinfo = new Asn1EncodableVector();
                vectorContinfo.Add(new DerObjectIdentifier("1.2.156.10197.6.1.4.2.3"));
                // The two-argument constructor makes this tag explicit, whereas the inner [0] tags
                // are made implicit by passing false.
                vectorContinfo.Add(new DerTaggedObject(0, new DerSequence(vectorEnvelopedData)));

                //MSG
                MemoryStream mRes = null;
                Asn1OutputStream dos = null;
                try
                {
                    using (mRes = new System.IO.MemoryStream())
                    {
                        using (dos = new Asn1OutputStream(mRes))
                        {
                            dos.WriteObject(new DerSequence(vectorContinfo));
                            // The bytes are returned straight after WriteObject, while both
                            // streams are still open.
                            if (mRes != null) { return mRes.ToArray(); }
                        }
                    }
                }
                catch
                {
                    // This is reached only if writing fails. Each close is tried separately and
                    // its errors are ignored, after which execution falls through to return null.
                    try { dos.Close(); }
                    catch { }
                    try { mRes.Close(); }
                    catch { }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return null;
        }
        /// <summary>
        /// Fills one 32-byte buffer from the SecureRandoms generator and splits it: bytes 0–15
        /// become the key and bytes 16–31 the IV.
        /// </summary>
        public static void GenerateIVAndKey(out byte[] iv, out byte[] key)
        {
            //产生密钥和向量
            int ivLength = 16;
            int sessionkeylength = 16;
            byte[] KeyIV = new byte[ivLength + sessionkeylength];
            SecureRandoms.getInstance().newSecureRandom().NextBytes(KeyIV);
            key = new byte[sessionkeylength];
            Array.Copy(KeyIV, 0, key, 0, key.Length);
            iv = null;
            // With ivLength fixed at 16 this branch always runs. At 0, iv would stay null, and
            // SM4EnDeMsg would then initialise the cipher without an IV.
            if (ivLength > 0)
            {
                iv = new byte[ivLength];
                Array.Copy(KeyIV, key.Length, iv, 0, iv.Length);
            }
        }
        /// <summary>
        /// Runs one whole-buffer SM4 operation: the algorithm string selects mode and padding, and
        /// forEnc selects the direction. A null iv initialises the cipher with the bare key, which
        /// is how the string helpers below call it.
        /// </summary>
        public byte[] SM4EnDeMsg(byte[] input, byte[] keyBytes, byte[] iv, string algorithm, bool forEnc)
        {
            try
            {
                var cipher = CipherUtilities.GetCipher(algorithm);

                var sm4Key = ParameterUtilities.CreateKeyParameter(SM4_128.ALGORITHM, keyBytes);

                if (iv != null)
                {
                    ParametersWithIV parametersWithIV = new ParametersWithIV(sm4Key, iv);
                    cipher.Init(forEnc, parametersWithIV);
                }
                else
                {
                    cipher.Init(forEnc, sm4Key);
                }

                var cipherText = cipher.DoFinal(input);
                cipher.Reset();

                return cipherText;
            }
            catch (Exception ex)
            {
                // Any failure, such as a wrong key length or bad padding on decryption, is
                // rethrown as a plain Exception with the same message and the original as
                // InnerException.
                throw new Exception(ex.Message, ex);
            }
        }
        public string SM4EncMsg(string input, string key, string algorithm = SM4_128.DEFAULT_ECB_MODE_NOPADDING)
        {
            // Input and key are taken as ASCII bytes, so the key must be 16 ASCII characters to
            // form the 128-bit SM4 key. The ciphertext comes back hex-encoded.
            return Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(SM4EnDeMsg(System.Text.Encoding.ASCII.GetBytes(input), System.Text.Encoding.ASCII.GetBytes(key), null, algorithm, true));
        }
        public string SM4DecMsg(string input, string key, string algorithm = SM4_128.DEFAULT_ECB_MODE_NOPADDING)
        {
            // Reverses SM4EncMsg: the hex text is decoded, decrypted with the same ASCII key and
            // mode, and read back as ASCII, so any byte above 127 becomes '?'.
            var buffer = SM4EnDeMsg(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(input), System.Text.Encoding.ASCII.GetBytes(key), null, algorithm, false);
            return System.Text.Encoding.ASCII.GetString(buffer);
        }
        public byte[] SM3Digest(byte[] input)
        {
            try
            {
                var sm3 = new SM3Digest();
                // SM3 yields 32 bytes; GetDigestSize sizes the buffer, and DoFinal writes the hash
                // from offset 0 and resets the digest. A null input throws at input.Length.
                var hash = new byte[sm3.GetDigestSize()];
                sm3.BlockUpdate(input, 0, input.Length);
                sm3.DoFinal(hash, 0);
                return hash;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
