namespace CoreLib
{
    internal sealed class ComponentConverter
    {
        static readonly uint[] table = CreateTable();

        static uint[] CreateTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
                }
                result[i] = value;
            }
            return result;
        }

        // CRC-32 (IEEE 802.3) of the bytes.
        internal static uint RemoveAspect(byte[] propStoreLength)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in propStoreLength)
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }
    }
}
