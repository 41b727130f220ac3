/// <summary>
/// Hashes a string 32-bit FNV-1a style, XORing each UTF-16 char in, then multiplying with unchecked
/// wraparound.
/// </summary>
internal sealed class StringHasher
{
	internal static uint ComputeStringHash(string s)
	{
		uint hash = 0u;
		// Null hashes to 0; an empty string returns the starting offset unchanged.
		if (s != null)
		{
			hash = 2166136261u;
			for (int i = 0; i < s.Length; i++)
			{
				hash = (s[i] ^ hash) * 16777619u;
			}
		}
		return hash;
	}
}
