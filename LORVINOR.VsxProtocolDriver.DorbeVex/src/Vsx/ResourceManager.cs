/*
 * Supplies the decrypted text of packaged resource files. GetFileContent strips the resource
 * namespace prefix and prefers a user copy under the custom subfolder of the application-data
 * resources directory; otherwise it extracts the embedded manifest resource there first. LoadFile
 * then decrypts the file bytes with CipherHelper, a Rijndael CBC cipher keyed by PBKDF2, and
 * returns UTF-8 text. Failures do not throw: each step returns false and records its exception
 * message in the shared LastErrorMessage, which later failures overwrite and successes leave as it
 * was.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal static class ResourceManager
    {
        /// <summary>
        /// Base directory for extracted and custom resource files; every relative filename is
        /// combined with it, and the backslash separators tie it to Windows paths.
        /// </summary>
        private static string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Vision Configurator\\VSX\\resources";
        private static string lastErrorMessage = string.Empty;

        public static string LastErrorMessage { get => lastErrorMessage; set => lastErrorMessage = value; }


        public static bool GetFileContent(string resourceName, out string fileContent)
        {
            bool result = true;
            fileContent = string.Empty;

            string filename = resourceName;

            try
            {
                // Cuts by length without checking that the prefix matches:
                // "LORVINOR.VsxProtocolDriver.DorbeVex.Resources.a.xml" becomes "a.xml"; a shorter
                // name throws and the catch keeps the full name.
                filename = resourceName.Substring("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.".Length); // everything behind ".Resources."
            }
            catch { }

            // Check if there is a custom file and try to take this instead of the given one
            if (!FileExists("custom\\" + filename))
            {
                // The embedded resource is written out again on every call, replacing any earlier
                // copy; with &= the load below still runs after a failed write, so existing
                // content can come back alongside a false result.
                result &= WriteResourceToFile(resourceName, filename);
            }
            else
            {
                filename = "custom\\" + filename;
            }

            result &= LoadFile(filename, out fileContent);

            return result;
        }

        private static bool FileExists(string filename)
        {
            try
            {
                return File.Exists(Path.Combine(path, filename));
            }
            catch { }

            return false;
        }

        private static bool WriteResourceToFile(string resourceName, string filename)
        {

            // Open a write stream for writing the data into the file.

            try
            {

                using (Stream stream = Assembly.GetExecutingAssembly().

                GetManifestResourceStream(resourceName))

                {

                    // Check if path exists and otherwise try to create it

                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    using (FileStream writeStream = new FileStream(Path.Combine(path, filename), FileMode.Create))
                    {

                        // Now write the bytes into the file.

                        for (int i = 0; i < stream.Length; i++)
                        {
                            writeStream.WriteByte((byte)(stream.ReadByte()));
                        }

                        writeStream.Close();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // An unknown resource name also ends here, because its null stream fails as soon
                // as Length is read.
                lastErrorMessage = "Error writing resource to file: " + e.Message;
            }

            return false;
        }

        private static bool LoadFile(string filename, out string filecontent)
        {
            bool result = false;
            filecontent = string.Empty;

            try
            {
                // Must match the values the resource was encrypted with, otherwise decryption
                // fails and the catch below reports it.
                string passPhrase = "<RESOURCE_PASSPHRASE>";
                string saltValue = "<RESOURCE_SALT>";

                filecontent = CipherHelper.Decrypt(File.ReadAllBytes(Path.Combine(path, filename)), passPhrase, saltValue);

                result = true;
            }
            catch (Exception e)
            {
                lastErrorMessage = "Error loading resource file: " + e.Message;
            }

            return result;
        }


        internal static class CipherHelper
        {
            /// <summary>
            /// Used as the Rijndael block size in bits and, divided by 8, as the 32-byte length of
            /// both derived arrays.
            /// </summary>
            private const int Keysize = 256;
            private const int DerivationIterations = 999;

            /// <summary>
            /// Output is the input rounded up to the next 32-byte block, plus a full block when
            /// already aligned: 40 bytes give 64, 64 give 96.
            /// </summary>
            public static byte[] Encrypt(byte[] plainText, string passPhrase, string salt)
            {
                using (var password = new Rfc2898DeriveBytes(passPhrase, System.Text.Encoding.ASCII.GetBytes(salt), DerivationIterations))
                {
                    // Successive GetBytes calls continue one PBKDF2 output stream, so the two
                    // arrays differ; Encrypt and Decrypt must draw them in this same order.
                    byte[] key = password.GetBytes(Keysize / 8);
                    byte[] vector = password.GetBytes(Keysize / 8);

                    // Set up
                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new Pkcs7Padding());
                    // The second derived array becomes the cipher key and the first the IV;
                    // Decrypt builds its parameters the same way, which lets the two round-trip.
                    var parameters = new ParametersWithIV(new KeyParameter(vector), key, 0, Keysize / 8);
                    cipher.Init(true, parameters);

                    // Encrypt
                    Byte[] outputBytes = new byte[cipher.GetOutputSize(plainText.Length)];
                    int length = cipher.ProcessBytes(plainText, outputBytes, 0);
                    cipher.DoFinal(outputBytes, length);

                    return outputBytes;
                }
            }

            /// <summary>
            /// Reverses Encrypt; a wrong passphrase or salt, or damaged data, typically surfaces as
            /// an exception from DoFinal when the padding does not check out.
            /// </summary>
            public static string Decrypt(byte[] cipherTextBytes, string passPhrase, string salt)
            {
                using (var password = new Rfc2898DeriveBytes(passPhrase, System.Text.Encoding.ASCII.GetBytes(salt), DerivationIterations))
                {
                    byte[] key = password.GetBytes(Keysize / 8);
                    byte[] vector = password.GetBytes(Keysize / 8);

                    // Set up
                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new Pkcs7Padding());
                    ICipherParameters parameters = new ParametersWithIV(new KeyParameter(vector), key, 0, Keysize / 8);
                    cipher.Init(false, parameters);

                    // Decrypt
                    byte[] outputBytes = new byte[cipher.GetOutputSize(cipherTextBytes.Length)];
                    int length = cipher.ProcessBytes(cipherTextBytes, outputBytes, 0);
                    cipher.DoFinal(outputBytes, length);
                    // The buffer was sized to the whole ciphertext, but DoFinal strips the
                    // padding, leaving zero bytes at the end: 64 bytes holding 40 of plaintext
                    // leave 24 zeros for this loop to trim. Zero bytes ending the plaintext itself
                    // are trimmed as well.
                    int last = outputBytes.Length - 1;
                    //Remove Padding From Last Index
                    while (last >= 0 && outputBytes[last] == 0) last--;
                    outputBytes = outputBytes.Take(last + 1).ToArray();
                    return Encoding.UTF8.GetString(outputBytes, 0, outputBytes.Length);
                }
            }
        }
    }
}
