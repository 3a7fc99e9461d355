/*
 * Computes a 32-bit checksum over a byte array by taking it four bytes at a time and folding each
 * word into a register through a table-driven step that handles four bits per round.
 */
namespace SceneSet.Droid
{
    public class GetCRC
    {
        private uint Crc32Fast(uint uint_crc, uint uint_data)
        {
            uint[] crc32_tab = {
			0x00000000, 0x04c11db7, 0x09823b6e, 0x0d4326d9,
			0x130476dc, 0x17c56b6b, 0x1a864db2, 0x1e475005,
			0x2608edb8, 0x22c9f00f, 0x2f8ad6d6, 0x2b4bcb61,
			0x350c9b64, 0x31cd86d3, 0x3c8ea00a, 0x384fbdbd
			};
            uint_crc ^= uint_data;
            // Each of these eight identical rounds shifts the register left by four and XORs in
            // the table entry picked by the four bits shifted out, so all 32 bits of the mixed-in
            // word are consumed.
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            uint_crc = (uint_crc << 4) ^ (crc32_tab[(uint_crc >> 28) & 0xF]);
            return uint_crc;
        }

        public uint win_crc(byte[] bytes)
        {
            uint i;
            // The register starts at all ones and is returned as is, so an empty array yields
            // uint.MaxValue.
            uint previousCrc32 = uint.MaxValue;
            for (i = 0; i < bytes.Length; i += 4)
            {
                // The length must be a multiple of four, or the last group indexes past the end
                // and throws IndexOutOfRangeException; BitConverter builds the word in the
                // platform's byte order.
                byte[] b4 = { bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3] };
                previousCrc32 = Crc32Fast(previousCrc32, System.BitConverter.ToUInt32(b4, 0));
            }
            return previousCrc32;
        }
    }
}
