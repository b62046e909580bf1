/*
 * Validates a license serial of six 4-character groups, which are 12 bytes written as hex. The
 * last 2 bytes must equal a checksum of the first 10. Bytes 8-9 hold a day count since 1 January
 * 2000. Bytes 4-7 must equal key bytes derived from a seed of application code, activation code
 * and day count. Any mismatch or exception yields null instead of a date.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALVOLOR.Licensing
{
	public class LicenseCodeUtils
	{
		/// <summary>
		/// Unanchored, so the input only has to contain the pattern; letters beyond A-F pass here
		/// but make the hex parse throw, which ends in null.
		/// </summary>
		private static Regex pattern = new Regex(@"[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}");


		public static DateTime? GetLicenseCodeExpiryDate(string applicationCode, string activationCode, string serialNumber)
		{
			try
			{
				if (!pattern.IsMatch(serialNumber))
					return null;

				// 24 hex digits become 12 bytes.
				byte[] serial = StringToByteArray(serialNumber.ToUpper().Replace("-", ""));

				// Checksum covers bytes 0-9, and bytes 10-11 must equal it.
				var codeWithoutChecksum = serial.Take(serial.Length - 2).ToArray();
				var checksum = GetChecksum(codeWithoutChecksum);

				if (!checksum.SequenceEqual(serial.Skip(serial.Length - checksum.Length).Take(checksum.Length)))
					return null;

				// Read in the machine's byte order, so the range is 0 to 65535 days.
				ushort numberOfDays = BitConverter.ToUInt16(serial, 8);
				uint seed = GetSeed(applicationCode, activationCode, numberOfDays);

				byte k1 = GetKeyByte(seed, 24, 3, 200);
				byte k2 = GetKeyByte(seed, 10, 0, 56);
				byte k3 = GetKeyByte(seed, 1, 2, 91);
				byte k4 = GetKeyByte(seed, 7, 1, 100);

				if ((serial[4] != k1) ||
					(serial[5] != k2) ||
					(serial[6] != k3) ||
					(serial[7] != k4))
					return null;

				// For example, 365 days gives 31 December 2000, because 2000 has 366 days.
				return new DateTime(2000, 1, 1).AddDays((double)numberOfDays);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// MD5 of the ASCII text of application code, activation code and decimal day count, partly
		/// folded, then the first 4 bytes as a uint.
		/// </summary>
		public static uint GetSeed(string applicationCode, string activationCode, ushort numberOfDays)
		{

			ASCIIEncoding e = new ASCIIEncoding();
			MD5CryptoServiceProvider p = new MD5CryptoServiceProvider();

			string concatenated = applicationCode + activationCode + numberOfDays;


			byte[] hash = p.ComputeHash(e.GetBytes(concatenated));


			// Runs for i = 0..3. At i = 0 all three indices are 15, so hash[0] is XORed with
			// hash[15] three times, which equals one XOR; at i = 1 the indices are 14, 13 and 12.
			for (int i = 0; i < hash.Length / 4; i++)
				hash[i] ^= (byte)(hash[hash.Length - i - 1] ^ hash[hash.Length - i * 2 - 1] ^ hash[hash.Length - i * 3 - 1]);

			uint seed = BitConverter.ToUInt32(hash, 0);

			return seed;
		}

		/// <summary>
		/// Extracts one byte from the seed. a is reduced mod 25 and b mod 3. An even a ORs in c, an
		/// odd a ANDs it. The final mod 255 keeps results in 0..254.
		/// </summary>
		public static byte GetKeyByte(uint seed, byte a, byte b, byte c)
		{
			a = (byte)(a % 25);
			b = (byte)(b % 3);

			if (a % 2 == 0)
				return (byte)((((seed >> a) & 255) ^ ((seed >> b) | c)) % 255);
			else
				return (byte)((((seed >> a) & 255) ^ ((seed >> b) & c)) % 255);
		}


		/// <summary>
		/// Two running sums mod 255, seeded 0x56 and 0xAF. With no input bytes the value is 0x56AF,
		/// returned as 2 bytes in machine order.
		/// </summary>
		public static byte[] GetChecksum(byte[] code)
		{
			ulong c1 = 0x56;
			ulong c2 = 0xAF;
			ulong c;

			if (code.Length > 0)
				for (int i = 0; i < code.Length; i++)
				{
					c2 = (c2 + code[i]) % 255;
					c1 = (c1 + c2) % 255;
				}

			c = (c1 << 8) + c2;

			return BitConverter.GetBytes((short)(c % 0xFFFF));
		}

		/// <summary>
		/// Parses pairs of hex digits into bytes; an odd-length string throws on the last
		/// Substring.
		/// </summary>
		public static byte[] StringToByteArray(string hex)
		{
			int NumberChars = hex.Length;
			byte[] bytes = new byte[NumberChars / 2];

			for (int i = 0; i < NumberChars; i += 2)
				bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

			return bytes;



		}
	}

}
