// Stand-in for CRC32 (global static helper of unknown origin): standard CRC-32 (IEEE, 0xEDB88320) over bytes or UTF-8 text.
public static class CRC32
{
	public static uint CrcHash(string text)
	{
		return CrcHash(System.Text.Encoding.UTF8.GetBytes(text));
	}

	public static uint CrcHash(byte[] data)
	{
		uint crc = 0xFFFFFFFF;
		foreach (byte b in data) {
			crc ^= b;
			for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
		}
		return ~crc;
	}
}
