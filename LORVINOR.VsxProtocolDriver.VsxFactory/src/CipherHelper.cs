/*
 * Encrypts and decrypts bytes with Rijndael in CBC mode, using 32-byte blocks and PKCS7 padding
 * from BouncyCastle. Both methods derive the IV and the key from the passphrase and salt with
 * PBKDF2. Decrypting therefore only works with the same passphrase and salt that were used to
 * encrypt. Decrypt returns UTF-8 text rather than bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

internal static class CipherHelper
{
    private const int Keysize = 256;
    private const int Blocksize = 256;
    private const int DerivationIterations = 999;

    public static byte[] Encrypt(byte[] plainText, string passPhrase, string salt)
    {
        using (Rfc2898DeriveBytes password =
               new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), DerivationIterations))
        {
            // The first 32 derived bytes become the IV and the next 32 become the key; Decrypt
            // draws them in the same order, and swapping them would produce a different key.
            byte[] initVectorBytes = password.GetBytes(32);
            byte[] keyBytes = password.GetBytes(32);

            var engine = new RijndaelEngine(Blocksize);
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(engine), new Pkcs7Padding());
            var keyParamWithIv = new ParametersWithIV(new KeyParameter(keyBytes), initVectorBytes, 0, 32);
            cipher.Init(true, keyParamWithIv);
            // PKCS7 always pads, so the output rounds up to the next 32-byte multiple and gains a
            // whole block when the input is already aligned: 10 bytes give 32, 32 bytes give 64.
            var outputBytes = new byte[cipher.GetOutputSize(plainText.Length)];
            var length = cipher.ProcessBytes(plainText, outputBytes, 0);
            cipher.DoFinal(outputBytes, length);

            return outputBytes;
        }
    }

    public static string Decrypt(byte[] cipherTextBytes, string passPhrase, string salt)
    {
        using (Rfc2898DeriveBytes password =
               new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), DerivationIterations))
        {
            byte[] initVectorBytes = password.GetBytes(32);
            byte[] keyBytes = password.GetBytes(32);

            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Blocksize)), new Pkcs7Padding());
            ParametersWithIV keyParamWithIv = new ParametersWithIV(new KeyParameter(keyBytes), initVectorBytes, 0, 32);
            cipher.Init(false, keyParamWithIv);
            // DoFinal throws if the padding does not verify, for example with a wrong passphrase
            // or salt.
            byte[] outputBytes = new byte[cipher.GetOutputSize(cipherTextBytes.Length)];
            int length = cipher.ProcessBytes(cipherTextBytes, outputBytes, 0);
            cipher.DoFinal(outputBytes, length);
            // Trims trailing zero bytes to find where the plaintext ends: for a 32-byte buffer
            // holding "abc", the loop stops at index 2 and Take keeps 3 bytes. Zero bytes at the
            // end of the plaintext itself are dropped too.
            int decryptedLength = outputBytes.Length - 1;
            while (decryptedLength >= 0 && outputBytes[decryptedLength] == 0x0)
            {
                decryptedLength--;
            }

            outputBytes = outputBytes.Take(decryptedLength + 1).ToArray();
            return Encoding.UTF8.GetString(outputBytes, 0, outputBytes.Length);
        }
    }
}
