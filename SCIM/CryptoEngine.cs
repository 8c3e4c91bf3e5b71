/*
 * Encrypts and decrypts strings with AES, where the AES key and IV are themselves stored wrapped
 * in appsettings.json and are generated on first use. Callers pass in the stored KEY/IV or
 * token-key values. An empty value causes fresh material to be generated and written back to the
 * settings file before it is used. In a high-availability setup the file is read from
 * scim.Program.SharedFolderPath and stored values are wrapped with AES under
 * scim.Program.EncryptionKey, each carrying its own IV; otherwise they are wrapped with ASP.NET
 * Core Data Protection under a fixed purpose. A separate helper derives a 32-byte key from a
 * passphrase with PBKDF2.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SCIM
{
    internal static class CryptoEngine
    {
        /// <summary>
        /// Data Protection isolates keys by the application name given here, so changing this
        /// string would stop KEY, IV and token values stored earlier in non-HA mode from being
        /// unprotected.
        /// </summary>
        private static readonly IDataProtectionProvider _dataProtectionProvider = DataProtectionProvider.Create("SCIM_DataProtectioProvider");

        /// <summary>
        /// Protectors must be created with this same purpose both when protecting and when
        /// unprotecting; a protector with a different purpose rejects the payload.
        /// </summary>
        private static readonly string purpose = "SCIM_DataProtector";

        /// <summary>
        /// Takes Base64 key and IV text, wraps each value and stores it as the top-level KEY and IV
        /// properties. The whole file is read into an ExpandoObject and written back indented, so
        /// other settings are kept. In HA mode each value is stored as Base64 of
        /// EncryptStringToBytes_Aes output, which is the form that Encrypt and Decrypt unwrap.
        /// </summary>
        private static void EncryptAppSettings(string key, string iv)
        {
            if (scim.Program.IsHighAvailabilitySetup)
            {
                string gp_filePath = Path.Combine(scim.Program.SharedFolderPath, "appsettings.json");
                string gp_data = File.ReadAllText(gp_filePath);
                JsonSerializerSettings gp_settings = new JsonSerializerSettings();
                gp_settings.Converters.Add(new ExpandoObjectConverter());
                gp_settings.Converters.Add(new StringEnumConverter());
                // Through ExpandoObjectConverter the document becomes a dynamic property bag, so
                // assigning KEY adds the property or overwrites it.
                dynamic? gp_server_config = JsonConvert.DeserializeObject<ExpandoObject>(gp_data, gp_settings);
                gp_server_config.KEY = Convert.ToBase64String(EncryptStringToBytes_Aes(key, scim.Program.EncryptionKey));
                gp_server_config.IV = Convert.ToBase64String(EncryptStringToBytes_Aes(iv, scim.Program.EncryptionKey));
                string newJsonData = JsonConvert.SerializeObject(gp_server_config, Formatting.Indented, gp_settings);
                File.WriteAllText(gp_filePath, newJsonData);
            }
            else
            {
                // Non-HA mode uses the appsettings.json in the process's current directory, not
                // the shared folder.
                IDataProtector protector = _dataProtectionProvider.CreateProtector(purpose);
                string gp_filePath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
                string gp_data = File.ReadAllText(gp_filePath);
                JsonSerializerSettings gp_settings = new JsonSerializerSettings();
                gp_settings.Converters.Add(new ExpandoObjectConverter());
                gp_settings.Converters.Add(new StringEnumConverter());
                dynamic? gp_server_config = JsonConvert.DeserializeObject<ExpandoObject>(gp_data, gp_settings);
                gp_server_config.KEY = protector.Protect(key);
                gp_server_config.IV = protector.Protect(iv);
                string newJsonData = JsonConvert.SerializeObject(gp_server_config, Formatting.Indented, gp_settings);
                File.WriteAllText(gp_filePath, newJsonData);
            }
        }

        /// <summary>
        /// Follows the same read-modify-write pattern as EncryptAppSettings, but stores the wrapped
        /// values under TokenEncryptionKey and TokenSigningKey.
        /// </summary>
        private static void EncryptTokenSettings(string tokenEncryptionKey, string tokenSigningKey)
        {
            if (scim.Program.IsHighAvailabilitySetup)
            {
                string gp_filePath = Path.Combine(scim.Program.SharedFolderPath, "appsettings.json");
                string gp_data = File.ReadAllText(gp_filePath);
                JsonSerializerSettings gp_settings = new JsonSerializerSettings();
                gp_settings.Converters.Add(new ExpandoObjectConverter());
                gp_settings.Converters.Add(new StringEnumConverter());
                dynamic? gp_server_config = JsonConvert.DeserializeObject<ExpandoObject>(gp_data, gp_settings);
                gp_server_config.TokenEncryptionKey = Convert.ToBase64String(EncryptStringToBytes_Aes(tokenEncryptionKey, scim.Program.EncryptionKey));
                gp_server_config.TokenSigningKey = Convert.ToBase64String(EncryptStringToBytes_Aes(tokenSigningKey, scim.Program.EncryptionKey));
                string newJsonData = JsonConvert.SerializeObject(gp_server_config, Formatting.Indented, gp_settings);
                File.WriteAllText(gp_filePath, newJsonData);
            }
            else
            {
                IDataProtector protector = _dataProtectionProvider.CreateProtector(purpose);
                string gp_filePath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
                string gp_data = File.ReadAllText(gp_filePath);
                JsonSerializerSettings gp_settings = new JsonSerializerSettings();
                gp_settings.Converters.Add(new ExpandoObjectConverter());
                gp_settings.Converters.Add(new StringEnumConverter());
                dynamic? gp_server_config = JsonConvert.DeserializeObject<ExpandoObject>(gp_data, gp_settings);
                gp_server_config.TokenEncryptionKey = protector.Protect(tokenEncryptionKey);
                gp_server_config.TokenSigningKey = protector.Protect(tokenSigningKey);
                string newJsonData = JsonConvert.SerializeObject(gp_server_config, Formatting.Indented, gp_settings);
                File.WriteAllText(gp_filePath, newJsonData);
            }
        }

        /// <summary>
        /// If either stored value is empty, both keys are regenerated and persisted, so one missing
        /// value also replaces the other. Otherwise both stored values are unwrapped with the
        /// scheme for the current mode, and their Base64 text is decoded into raw key bytes.
        /// </summary>
        public static (SymmetricSecurityKey tokenEncryptionKey, SymmetricSecurityKey tokenSigningKey) GetOrCreateTokenKeys(string tokenEncryptionKey, string tokenSigningKey)
        {
            if (string.IsNullOrEmpty(tokenEncryptionKey) || string.IsNullOrEmpty(tokenSigningKey))
            {
                // Aes.Create is used here only as a source of random keys; its default 256-bit key
                // gives 32 bytes, or 44 Base64 characters.
                using (Aes aesAlg = Aes.Create())
                {
                    tokenEncryptionKey = Convert.ToBase64String(aesAlg.Key);
                };
                using (Aes aesAlg = Aes.Create())
                {
                    tokenSigningKey = Convert.ToBase64String(aesAlg.Key);
                };
                EncryptTokenSettings(tokenEncryptionKey, tokenSigningKey);
                // The keys are built from the plain Base64 just generated, so the first call never
                // unwraps what it has just written.
                return (new SymmetricSecurityKey(Convert.FromBase64String(tokenEncryptionKey)), new SymmetricSecurityKey(Convert.FromBase64String(tokenSigningKey)));
            }
            else if (scim.Program.IsHighAvailabilitySetup)
            {
                // Each stored value is Base64 of [4-byte IV length][IV][ciphertext]; decrypting it
                // gives the Base64 key text, which is then decoded to bytes.
                return (new SymmetricSecurityKey(Convert.FromBase64String(DecryptStringFromBytes_Aes(Convert.FromBase64String(tokenEncryptionKey), scim.Program.EncryptionKey))),
                        new SymmetricSecurityKey(Convert.FromBase64String(DecryptStringFromBytes_Aes(Convert.FromBase64String(tokenSigningKey), scim.Program.EncryptionKey))));
            }
            else
            {
                // Unprotect throws a CryptographicException if the value was not produced by a
                // protector with the same application name and purpose.
                IDataProtector protector = _dataProtectionProvider.CreateProtector(purpose);
                return (new SymmetricSecurityKey(Convert.FromBase64String(protector.Unprotect(Convert.ToString(tokenEncryptionKey)))),
                        new SymmetricSecurityKey(Convert.FromBase64String(protector.Unprotect(Convert.ToString(tokenSigningKey)))));
            }
        }

        /// <summary>
        /// Returns Base64 AES ciphertext of plainText. When KEY is empty, a new key and IV are
        /// generated, persisted through EncryptAppSettings and used for this call. Otherwise the
        /// stored KEY and IV are unwrapped for the current mode.
        /// </summary>
        public static string Encrypt(string plainText, string KEY, string IV)
        {
            if (string.IsNullOrEmpty(KEY))
            {
                // A new Aes instance holds a random Key and IV; the same pair is both written to
                // settings and used for this encryption.
                using (Aes aesAlg = Aes.Create())
                {
                    EncryptAppSettings(Convert.ToBase64String(aesAlg.Key), Convert.ToBase64String(aesAlg.IV));
                    return EncryptString_Aes(plainText, Convert.ToBase64String(aesAlg.Key), Convert.ToBase64String(aesAlg.IV));
                };
            }
            else if (scim.Program.IsHighAvailabilitySetup)
            {
                return EncryptString_Aes(plainText, DecryptStringFromBytes_Aes(Convert.FromBase64String(KEY), scim.Program.EncryptionKey), DecryptStringFromBytes_Aes(Convert.FromBase64String(IV), scim.Program.EncryptionKey));
            }
            else
            {
                IDataProtector protector = _dataProtectionProvider.CreateProtector(purpose);
                return EncryptString_Aes(plainText, protector.Unprotect(Convert.ToString(KEY)), protector.Unprotect(Convert.ToString(IV)));
            }
        }

        /// <summary>
        /// With an empty KEY this returns an empty string instead of throwing. Otherwise it unwraps
        /// KEY and IV exactly as Encrypt does and reverses EncryptString_Aes.
        /// </summary>
        public static string Decrypt(string encryptedText, string KEY, string IV)
        {
            if (string.IsNullOrEmpty(KEY))
            {
                return "";
            }
            else if (scim.Program.IsHighAvailabilitySetup)
            {
                return DecryptString_Aes(encryptedText, DecryptStringFromBytes_Aes(Convert.FromBase64String(KEY), scim.Program.EncryptionKey), DecryptStringFromBytes_Aes(Convert.FromBase64String(IV), scim.Program.EncryptionKey));
            }
            else
            {
                IDataProtector protector = _dataProtectionProvider.CreateProtector(purpose);
                return DecryptString_Aes(encryptedText, protector.Unprotect(Convert.ToString(KEY)), protector.Unprotect(Convert.ToString(IV)));
            }
        }

        /// <summary>
        /// Key and iv are Base64 text. With Aes defaults (CBC, PKCS7) the ciphertext is the UTF-8
        /// length rounded up to the next multiple of 16. For example, 5 bytes become 16 bytes, or
        /// 24 Base64 characters. The IV is not included in the output, so decryption needs the same
        /// stored IV. Empty plainText throws.
        /// </summary>
        private static string EncryptString_Aes(string plainText, string key, string iv)
        {
            byte[] byteKey = Convert.FromBase64String(key);
            byte[] byteIv = Convert.FromBase64String(iv);
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (byteKey == null || byteKey.Length == 0)
                throw new ArgumentNullException("Key");
            if (byteIv == null || byteIv.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = byteKey;
                aesAlg.IV = byteIv;

                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // The StreamWriter must be disposed before ToArray, because disposing it
                    // flushes and closes the CryptoStream, which writes the final padded block.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        swEncrypt.Write(plainText);
                    encrypted = msEncrypt.ToArray();
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses EncryptString_Aes with the same Base64 key and IV. A wrong key or damaged
        /// ciphertext usually fails the padding check and throws a CryptographicException.
        /// </summary>
        private static string DecryptString_Aes(string cipherText, string key, string iv)
        {
            byte[] byteKey = Convert.FromBase64String(key);
            byte[] byteIv = Convert.FromBase64String(iv);
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (byteKey == null || byteKey.Length == 0)
                throw new ArgumentNullException("Key");
            if (byteIv == null || byteIv.Length == 0)
                throw new ArgumentNullException("IV");
            string plaintext = null;
            byte[] encryptedText = Convert.FromBase64String(cipherText);
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = byteKey;
                aesAlg.IV = byteIv;
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(encryptedText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    plaintext = srDecrypt.ReadToEnd();
            }

            return plaintext;
        }

        /// <summary>
        /// Wraps plainText under a Base64 key that must decode to 16, 24 or 32 bytes, using a fresh
        /// random IV on each call, so equal inputs give different outputs. Layout: a 4-byte IV
        /// length in BitConverter's machine byte order, the 16-byte IV, then the ciphertext. For
        /// example, a 44-character Base64 key text gives 48 bytes of ciphertext, so the result is
        /// 4+16+48 = 68 bytes.
        /// </summary>
        private static byte[] EncryptStringToBytes_Aes(string plainText, string key)
        {
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Convert.FromBase64String(key);
                aesAlg.Mode = CipherMode.CBC;
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The length prefix and IV go onto the MemoryStream before the CryptoStream
                    // wraps it, so they stay unencrypted.
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, 4);
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        swEncrypt.Write(plainText);
                    // MemoryStream.ToArray still works after the CryptoStream has closed the
                    // stream, and it now includes the final block.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Reads the IV length from the first four bytes instead of assuming 16, then decrypts the
        /// remaining bytes. Input shorter than four bytes throws from BitConverter.
        /// </summary>
        private static string DecryptStringFromBytes_Aes(byte[] cipherText, string key)
        {
            string plaintext = null;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Convert.FromBase64String(key);
                aesAlg.Mode = CipherMode.CBC;
                int ivLength = BitConverter.ToInt32(cipherText, 0);
                aesAlg.IV = cipherText.Skip(4).Take(ivLength).ToArray();
                byte[] actualCipherText = cipherText.Skip(4 + ivLength).ToArray();
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(actualCipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    plaintext = srDecrypt.ReadToEnd();
            }

            return plaintext;
        }

        /// <summary>
        /// Deterministic: it always returns the 32-byte SHA-256 of the UTF-8 text, so the same
        /// input always gives the same salt.
        /// </summary>
        private static byte[] GenerateSalt(string inputString)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(inputString);
            return System.Security.Cryptography.SHA256.HashData(bytes);
        }

        /// <summary>
        /// PBKDF2-HMAC-SHA256 runs 1000 iterations with a salt taken from the entry assembly's name
        /// and returns 32 bytes, which is an AES-256 key length. Any process with the same
        /// passphrase and the same entry assembly name derives identical bytes.
        /// </summary>
        public static byte[] GenerateSharedKeyFromPassphrase(string passphrase)
        {
            string gp_entryAssemblyName = Assembly.GetEntryAssembly().GetName().Name;
            using (var pbkdf2 = new Rfc2898DeriveBytes(passphrase, GenerateSalt(gp_entryAssemblyName), 1000, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(32);
            }
        }
    }
}
