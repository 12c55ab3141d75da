/*
 * Turns a set of holder Guids into one profile Guid. Normalize yields a sorted, duplicate-free
 * array that always includes the public holder, so inputs differing only in order, duplicates or
 * the public holder give the same array. GetProfileId then folds that array into one 16-byte
 * value.
 */
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.Internals;

internal static class ProfileHelper
{
	private static readonly Guid[] PublicProfile = [SearchEngine.PublicHolder];

	public static Guid[] Normalize(Guid[] holders)
	{
		if(holders == null || holders.Length == 0)
			return PublicProfile;

		var containsPublic = false;
		var isAscending = true;

		for(int i = 0; i < holders.Length; i++)
		{
			containsPublic |= holders[i] == SearchEngine.PublicHolder;

			// Using >= 0 makes a repeated holder count as unsorted, so duplicates still go through
			// Distinct.
			if(i > 0 && holders[i-1].CompareTo(holders[i]) >= 0)
				isAscending = false;
		}

		return containsPublic && isAscending
			? holders
			: holders
				.Append(SearchEngine.PublicHolder)
				.Distinct()
				.Order()
				.ToArray();
	}

	public static Guid? GetProfileId(Guid[] holders)
	{
		// To satisfy possible ‘NULL-requirements’
		var normalizedHolders = Normalize(holders);

		// Since all sorted, using ‘shifted Xor’ algorithm
		var firstBytes = normalizedHolders[0].ToByteArray();

		// Start loop from 1st 
		for(int i = 1; i < normalizedHolders.Length; i++)
		{
			var shift = i % 16;

			var bytes = normalizedHolders[i].ToByteArray();

			// Combine with xor
			for(int j = 0; j < bytes.Length; j++)
			{
				var index = j + shift;

				// Rotates the read position, e.g. shift 3 with j 14 gives 17, which wraps to byte
				// 1.
				if(index > 15)
					index -= 16;

				firstBytes[j] = (byte)(firstBytes[j] ^ bytes[index]);
			}

			// Make another combination due to cascade crypting
			var hashBytes = GetHash(firstBytes);

			for(int j = 0; j < hashBytes.Length; j++)
			{
				var index = j + shift;

				if(index > 15)
					index -= 16;

				// GetHash returns 8 bytes, so each step changes only 8 positions, starting at the
				// shift and wrapping past 15.
				firstBytes[index] = (byte)(firstBytes[index] ^ hashBytes[j]);
            }
			
		}

		return new Guid(firstBytes);
	}

	#region Internal implementation

	private static byte[] GetHash(byte[] bytes)
	{
		const ulong multiplier = 307445734568258799ul;

        var hash = 307445734568258791ul;

        for(int i = 0; i < bytes.Length; i++)
        {
			hash += bytes[i];
			// Overflow wraps modulo 2^64 in the default unchecked context.
			hash *= multiplier;
        }

        return BitConverter.GetBytes(hash);
    }

    #endregion
}
