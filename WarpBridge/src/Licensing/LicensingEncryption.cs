/*
 * Wraps licensing payloads in a hybrid scheme. Each request gets a fresh 256-bit AES-CBC key that
 * encrypts the JSON body, and that key is RSA-OAEP-encrypted with the embedded server public key.
 * Responses are checked against an RSA SHA-256 signature with the same key before being
 * AES-decrypted with that request's key, so the caller must keep the key from
 * CreateEncryptedRequest until the reply arrives. Local state is protected separately with Windows
 * DPAPI in CurrentUser scope.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static WarpBridge.Licensing.LicensingModels;

namespace WarpBridge.Licensing
{
    internal static class LicensingEncryption
    {
        /// <summary>
        /// Holds only a public key; it is loaded both to encrypt session keys and to verify
        /// response signatures.
        /// </summary>
        private const string ServerPublicKey =
            "<RSAKeyValue><Modulus>0/tel5Ce7fjTCzwjui1tLtdw6/JDeSnP2T7geEE3FnMVTlFTvh1RIf7eX6WxUDOULXvVPiVn8UXiZwlbaeQGF/wwkYt1Q+U7OQJ0ihLYBcMjyc2WkLKrMSSma+i73f1IucWzu5nfdoToOWA4aYl11RzMTr+RyTk4z6B+DqXpQCiI5V8uRuzuLJnP2PvQf+E2xnnq2oMbJeeQoNph7u8Avoiu+vnbMepNqZX5AgJslM/IfAW9E8q2PN4NNoBW3gizJK/Wk2De1b9mvs74ohmtKZGTn4IinAUkTQXQyMwH5ngYtuUtaLVLYGEIsNfwcdH08G77D1pk49v58eq98jp7fQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static EncryptedRequest CreateEncryptedRequest<T>(T obj, out byte[] sessionKey)
        {
            var json = JsonSerializer.Serialize(obj);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateKey();

                // Cloned so the caller holds an array that outlives the disposed Aes instance.
                sessionKey = (byte[])aes.Key.Clone();

                // The same key is used for the body; AesEncrypt sets the mode and padding again
                // and generates its own IV.
                var encryptedKey = RsaEncryptKey(aes.Key);
                var encryptedData = AesEncrypt(json, aes.Key);

                return new EncryptedRequest
                {
                    EncryptedKey = encryptedKey,
                    Data = encryptedData,
                };
            }
        }

        /// <summary>
        /// For encrypted responses the signature covers the base64-decoded Data, that is the IV and
        /// ciphertext, and is checked before any decryption. Unencrypted responses are parsed as
        /// plain JSON with no check at all.
        /// </summary>
        public static T DecryptResponse<T>(EncryptedResponse response, byte[]? sessionKey)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (response.Data == null)
            {
                throw new ArgumentNullException("response.Data");
            }

            if (response.IsEncrypted)
            {
                if (string.IsNullOrEmpty(response.Signature))
                {
                    throw new CryptographicException("Response signature is missing.");
                }

                if (!VerifySignature(response.Data, response.Signature))
                {
                    throw new CryptographicException("Response signature verification failed.");
                }

                var json = AesDecrypt(response.Data, sessionKey!);
                return JsonSerializer.Deserialize<T>(json)!;
            }
            else
            {
                return JsonSerializer.Deserialize<T>(response.Data)!;
            }
        }

        /// <summary>
        /// DPAPI with no extra entropy. Unprotect fails with CryptographicException for another
        /// user or tampered bytes, which LoadOfflineState catches.
        /// </summary>
        public static byte[] EncryptObjectToBytes<T>(T obj)
        {
            var json = JsonSerializer.Serialize(obj);
            var bytes = Encoding.UTF8.GetBytes(json);
            return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        }

        public static T? DecryptObjectFromBytes<T>(byte[] encryptedData)
        {
            var decryptedBytes = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decryptedBytes);
            return JsonSerializer.Deserialize<T>(json);
        }

        /// <summary>
        /// The true argument selects OAEP padding; the 2048 passed to the constructor is replaced
        /// by the imported key.
        /// </summary>
        private static string RsaEncryptKey(byte[] aesKey)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ServerPublicKey);
                var encrypted = rsa.Encrypt(aesKey, true);
                return Convert.ToBase64String(encrypted);
            }
        }

        /// <summary>
        /// Malformed base64 in either argument throws FormatException here instead of returning
        /// false.
        /// </summary>
        private static bool VerifySignature(string base64Data, string base64Signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ServerPublicKey);

                var dataBytes = Convert.FromBase64String(base64Data);
                var signatureBytes = Convert.FromBase64String(base64Signature);

                // PKCS#1 v1.5 padding to match server signing (SignData with SHA-256)
                return rsa.VerifyData(dataBytes, CryptoConfig.MapNameToOID("SHA256")!, signatureBytes);
            }
        }

        /// <summary>
        /// Output is base64 of the 16-byte IV followed by the ciphertext; e.g. a 10-byte plaintext
        /// pads to one 16-byte block, giving 32 bytes and 44 base64 characters.
        /// </summary>
        private static string AesEncrypt(string plainText, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        // Leaving this block disposes the writer and the CryptoStream, which
                        // writes the final padded block; ToArray must come after it or that block
                        // would be missing.
                        sw.Write(plainText);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Mirror of AesEncrypt: the first 16 bytes are taken as the IV and the rest as ciphertext;
        /// input shorter than 16 bytes makes Array.Copy throw.
        /// </summary>
        private static string AesDecrypt(string cipherText, byte[] key)
        {
            var fullCipher = Convert.FromBase64String(cipherText);
            var iv = new byte[16];
            Array.Copy(fullCipher, 0, iv, 0, 16);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var ms = new MemoryStream(fullCipher, 16, fullCipher.Length - 16))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
