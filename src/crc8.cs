namespace Configurator
{
    /// <summary>
    /// Контрольная сумма CRC-8/MAXIM (полином 0x31, отраженный 0x8C, начальное значение 0)
    /// </summary>
    static class crc8
    {
        /// <summary>
        /// Контрольная сумма первых length байтов массива
        /// </summary>
        public static byte CRC8(byte[] data, int length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (byte)((crc >> 1) ^ 0x8C) : (byte)(crc >> 1);
            }
            return crc;
        }
    }
}
