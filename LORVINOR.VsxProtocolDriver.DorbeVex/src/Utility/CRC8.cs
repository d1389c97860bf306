namespace LORVINOR.VsxProtocolDriver.DorbeVex.Utility
{
    /// <summary>
    /// CRC-8 with the CCITT polynomial x^8 + x^2 + x + 1 (0x07), processed bit-reversed (0xE0,
    /// lowest bit first).
    /// </summary>
    public static class CRC8
    {
        public static byte crc8CCITT_BE_Reversed(byte[] data, int offset, byte init)
        {
            byte crc = init;
            for (int i = offset; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x01) != 0 ? (byte)((crc >> 1) ^ 0xE0) : (byte)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
