/*
 * Encrypts and decrypts byte data using BouncyCastle's Rijndael engine with a 256-bit block, in
 * CBC mode with PKCS7 padding. Both methods derive the IV and the key from a pass phrase and an
 * ASCII-encoded salt through Rfc2898DeriveBytes, so a round trip needs the same pass phrase and
 * salt on both sides. Decrypt returns the plaintext as UTF-8 text after cutting trailing zero
 * bytes.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    internal static class CipherHelper
    {
        private const int Keysize = 256;


        /// <summary>
        /// Block size in bits given to RijndaelEngine, so each block and the IV are 32 bytes.
        /// </summary>
        private const int Blocksize = 256;


        /// <summary>
        /// Encrypt and Decrypt must use the same iteration count, or they derive different keys.
        /// </summary>
        private const int DerivationIterations = 999;

        public static byte[] Encrypt(byte[] plainText, string passPhrase, string salt)
        {
            using Rfc2898DeriveBytes derivationFunction = new Rfc2898DeriveBytes(passPhrase,Encoding.ASCII.GetBytes(salt), DerivationIterations);
            // The IV comes from the first 32 derived bytes and the key from the next 32; Decrypt
            // repeats this order, and swapping it would give a different key and IV.
            byte[] ivBytes = derivationFunction.GetBytes(Blocksize / 8);
            byte[] keyBytes = derivationFunction.GetBytes(Keysize / 8);

            PaddedBufferedBlockCipher aes = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Blocksize)), new Pkcs7Padding());

            ICipherParameters aesCipherParameter =
                new ParametersWithIV(new KeyParameter(keyBytes), ivBytes, 0, Blocksize / 8);

            aes.Init(true, aesCipherParameter);
            // The output size includes the padding: a 10-byte input gives 32 bytes, and a 32-byte
            // input gives 64 because PKCS7 then adds a whole block.
            byte[] cipherText = new byte[aes.GetOutputSize(plainText.Length)];
            int processLength = aes.ProcessBytes(plainText, cipherText, 0);
            aes.DoFinal(cipherText, processLength); 
            return cipherText;
        }

        public static string Decrypt(byte[] cipherTextBytes, string passPhrase, string salt)
        {
            using Rfc2898DeriveBytes derivationFunction = new Rfc2898DeriveBytes(passPhrase,Encoding.ASCII.GetBytes(salt), DerivationIterations);
            byte[] ivBytes = derivationFunction.GetBytes(Blocksize / 8);
            byte[] keyBytes = derivationFunction.GetBytes(Keysize / 8);

            PaddedBufferedBlockCipher aes = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Blocksize)), new Pkcs7Padding());

            ICipherParameters aesCipherParameter =
                new ParametersWithIV(new KeyParameter(keyBytes), ivBytes, 0, Blocksize / 8);

            aes.Init(false, aesCipherParameter);
            // The buffer is sized from the cipher text, so once the padding is removed its tail
            // stays zero.
            byte[] plainText = new byte[aes.GetOutputSize(cipherTextBytes.Length)];
            int processLength = aes.ProcessBytes(cipherTextBytes, plainText, 0);
            aes.DoFinal(plainText, processLength);
            // Walks back over trailing zeros: with 40 real bytes in a 64-byte buffer the index
            // stops at 39 and 40 bytes are kept; plaintext that itself ends in zero bytes loses
            // them too.
            int plainTextZeroIndex = plainText.Length - 1;

            while (plainTextZeroIndex >= 0 && plainText[plainTextZeroIndex] == 0)
            {
                --plainTextZeroIndex;
            }

            plainText = plainText.Take(plainTextZeroIndex + 1).ToArray();
            return Encoding.UTF8.GetString(plainText, 0, plainText.Length);
        }

    }
}
