/*
 * Loads text resources that ship encrypted in the assembly, preferring a user copy on disk.
 * GetFileContent looks for a custom file under the resource folder. When there is none,
 * WriteResourceToFile copies the embedded resource bytes unchanged into that folder. LoadFile then
 * reads the chosen file and decrypts it through CipherHelper, so every file it reads must already
 * be in the encrypted form Decrypt expects. Failures never reach the caller as exceptions: each
 * step returns false and leaves its text in the shared static lastErrorMessage.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal static class ResourceManager
    {
        // folder to check for custom files
        private static string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Vision Configurator\\VSX\\resources";

        /// <summary>
        /// Holds only the most recent failure text; a later success does not clear it, so read it
        /// only after a false result.
        /// </summary>
        private static string lastErrorMessage = string.Empty;

        public static string LastErrorMessage
        {
            set
            {
                lastErrorMessage = value;
            }

            get
            {
                return lastErrorMessage;
            }
        }

        /* resource folder:
         * "%ApplicationData%\Vision Configurator\VSX\resources"
         * 
         * if custom file exists, this file will be read; else the embedded resource
         * is used and a copy of it gets written to the resource folder.
         * the custom file is just a copy of the resource file.
         */
        public static bool GetFileContent(string resourceName, out string fileContent)
        {
            // Starts true and is ANDed with each step, so one failed step makes the whole call
            // report false.
            bool success = true;
            fileContent = string.Empty;
            string filename = resourceName;

            try
            {
                // Strips the namespace prefix so the file on disk has only the short name, e.g.
                // "LORVINOR.VC_DorbeVex.Resources.a.xml" becomes "a.xml". A name shorter than the
                // prefix makes Substring throw, and the full name is kept.
                filename = resourceName.Substring("LORVINOR.VC_DorbeVex.Resources.".Length);
            }
            catch
            { }

            if (FileExists("custom\\" + filename) == false)
            {
                // The copy lands in the folder root, not in custom, so every call without a custom
                // file rewrites it from the embedded resource. The non-short-circuit &= still runs
                // the load below when this write fails, which can pick up a copy left by an
                // earlier call while the result stays false.
                success &= WriteResourceToFile(resourceName, filename);
            }
            else
            {
                filename = "custom\\" + filename;
            }

            success &= LoadFile(filename, out fileContent);

            return success;
        }

        private static bool FileExists(string filename)
        {
            try
            {
                // Any exception while building or checking the path counts as absent, which sends
                // the caller down the embedded-resource path.
                return File.Exists(Path.Combine(path, filename));
            }
            catch {}
            
            return false;
        }

        private static bool WriteResourceToFile(string resourceName, string filename)
        {
            try
            {
                // A resource name not found in the assembly yields a null stream; its first use
                // throws into the catch below, which returns false.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (Directory.Exists(path) == false)
                    {
                        Directory.CreateDirectory(path);
                    }

                    // FileMode.Create truncates an existing copy, so the file mirrors the current
                    // embedded bytes.
                    using (FileStream fileOut = new FileStream(Path.Combine(path, filename), FileMode.Create))
                    {
                        for (int i = 0; i < stream.Length; i++)
                        {
                            fileOut.WriteByte((byte)stream.ReadByte());
                        }
                        fileOut.Close();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                lastErrorMessage = "Error writing resource to file: " + ex.Message;
            }

            return false;
        }

        private static bool LoadFile(string filename, out string filecontent)
        {
            bool success = false;
            filecontent = string.Empty;

            try
            {
                string pass = "<resource-passphrase>";
                string salt = "<resource-salt>";
                // Read and decrypt errors, including a padding failure from a wrong key or damaged
                // file, land in the catch and leave the content empty.
                filecontent = ResourceManager.CipherHelper.Decrypt(File.ReadAllBytes(Path.Combine(path, filename)), pass, salt);
                success = true;
            }
            catch (Exception ex)
            {
                lastErrorMessage = "Error loading resource file: " + ex.Message;
            }

            return success;
        }

        internal static class CipherHelper
        {
            // This constant determines the number of iterations for the password bytes generation function.
            private const int DerivationIterations = 999;

            // This constant is used to determine the keysize of the encryption algorithm.
            private const int Keysize = 256;

            public static byte[] Encrypt(byte[] plainText, string passPhrase, string salt)
            {
                using (var password = new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), DerivationIterations))
                {
                    // The two GetBytes calls return consecutive 32-byte parts of one PBKDF2
                    // output. ParametersWithIV below takes the second part as the key and the
                    // first as the IV, and Decrypt does the same; both must stay in step for files
                    // to round-trip.
                    byte[] keyBytes = password.GetBytes(Keysize / 8);
                    byte[] ivBytes = password.GetBytes(Keysize / 8);

                    // RijndaelEngine(256) uses a 256-bit block, not the 128-bit AES block, which
                    // is why the IV is 32 bytes.
                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)), new Pkcs7Padding());
                    var par = new ParametersWithIV(new KeyParameter(ivBytes), keyBytes, 0, 32);

                    cipher.Init(true, par);

                    // When encrypting, GetOutputSize gives the padded length exactly: 40 plaintext
                    // bytes give 64, and 64 give 96, since PKCS7 always adds at least one byte.
                    var comp = new byte[cipher.GetOutputSize(plainText.Length)];

                    var len = cipher.ProcessBytes(plainText, comp, 0);
                    cipher.DoFinal(comp, len);

                    return comp;
                }
            }

            public static string Decrypt(byte[] cipherTextBytes, string passPhrase, string salt)
            {
                using (var password = new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    var ivBytes = password.GetBytes(Keysize / 8);

                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)), new Pkcs7Padding());
                    var par = new ParametersWithIV(new KeyParameter(ivBytes), keyBytes, 0, 32);
                    cipher.Init(false, par);

                    // When decrypting, the buffer is sized to the full ciphertext, but DoFinal
                    // strips the padding. A 64-byte ciphertext holding 40 bytes of text therefore
                    // leaves bytes 40 to 63 as zeros.
                    var comp = new byte[cipher.GetOutputSize(cipherTextBytes.Length)];

                    var len = cipher.ProcessBytes(cipherTextBytes, comp, 0);
                    cipher.DoFinal(comp, len);

                    // remove trailing NULL bytes
                    int i = comp.Length - 1;
                    // Trims that zero tail back to the real text length; any zero bytes the
                    // plaintext itself ended with are dropped too.
                    while (comp[i] == 0)
                    {
                        i--;
                    }

                    comp = comp.Take(i + 1).ToArray();

                    // Decoding is always UTF-8, so bytes given to Encrypt must be UTF-8 text to
                    // round-trip.
                    var resultValue = Encoding.UTF8.GetString(comp, 0, comp.Length);

                    return resultValue;
                }
            }
        }
    }
}
