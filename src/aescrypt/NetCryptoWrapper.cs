/*
 * Wraps .NET hashing and AES for the rest of the program. The hash helpers (MD5, SHA-1, SHA-256,
 * HMAC-SHA256) encode string input as UTF-16 and return either raw bytes or two uppercase hex
 * digits per byte. The AES helpers run Rijndael in CBC mode with the caller's key and the shared
 * static IV, which must be assigned first. The file wrappers read a whole file, pass it through
 * those byte functions and write the result, and the remaining helpers convert between strings,
 * ASCII bytes and Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace AESCrypt
{
	internal static class NetCryptoWrapper
	{

		/// <summary>
		/// Shared by fAESEncrypt_Byte and fAESDecrypt_Byte, so a decryption must see the same IV as
		/// its encryption.
		/// </summary>
		public static byte[] IV;
		/// <summary>
		/// Round trip on fixed files: the key is the XOR of three SHA-256 digests, and the IV is
		/// the first 16 bytes of another digest.
		/// </summary>
		public static void f_AES_Demo()
		{
			byte[] key_a = new byte[32];
			byte[] key_b = new byte[32];
			byte[] key_c = new byte[32];
			key_a = fSHA256_String_Byte("123");
			key_b = fSHA256_String_Byte("321");
			key_c = fSHA256_String_Byte("");
			key_c = fCombineKey(key_a, key_b, key_c);
			IV = fSHA256_String_Byte("1234");
			Array.Resize(ref IV, 16);
			fAESEncrypt_File(@"C:\Users\User\t\x.jpg", key_c, @"C:\Users\User\t\E.jpg");
			fAESDecrypt_File(@"C:\Users\User\t\E.jpg", key_c, @"C:\Users\User\t\D.jpg");
		}

		/// <summary>
		/// XORs KeyB and KeyC into KeyA byte by byte and returns KeyA itself, so the caller's first
		/// array is changed; the loop runs over KeyA's length, so KeyB and KeyC must be at least
		/// that long.
		/// </summary>
		public static byte[] fCombineKey(byte[] KeyA, byte[] KeyB, byte[] KeyC)
		{
			int iRecord = 0;
			for (iRecord = 0; iRecord <= Information.UBound(KeyA, 1); iRecord++)
			{
				KeyA[iRecord] = (byte)(KeyA[iRecord] ^ KeyB[iRecord]);
				KeyA[iRecord] = (byte)(KeyA[iRecord] ^ KeyC[iRecord]);
			}
			return KeyA;
		}

		// This function plugs into HMACSHA256 Class from .NET
		public static string fHMACSHA256_String(string sIndata, byte[] bKey)
		{
			byte[] bHash;

			HMACSHA256 HMACSHA256_hash = new HMACSHA256();
			HMACSHA256_hash.Key = bKey;
			bHash = HMACSHA256_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			var retS = "";
			int iLoops = 0;
			// Taking the right two characters of "0" plus the hex text pads each byte to two
			// digits: 10 gives A, then 0A; 255 gives FF, 0FF, then FF, so a 32-byte digest gives
			// 64 characters.
			for (iLoops = 0; iLoops <= Information.UBound(bHash, 1); iLoops++)
				retS = retS + Strings.Right("0" + Conversion.Hex(bHash[iLoops]), 2);
			return retS;
		}

		/// <summary>
		/// Same digest as fHMACSHA256_String, returned as 32 raw bytes.
		/// </summary>
		public static byte[] fHMACSHA256_Byte(string sIndata, byte[] bKey)
		{
			byte[] bHash;

			HMACSHA256 HMACSHA256_hash = new HMACSHA256();
			HMACSHA256_hash.Key = bKey;
			bHash = HMACSHA256_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			return bHash;
		}

		// This function plugs into MD5Cng Class from .NET
		// It returns String containing the hash of incoming sIndata
		public static string fMD5_String(string sIndata)
		{
			byte[] bHash;

			MD5Cng MD5CNG_hash = new MD5Cng();
			bHash = MD5CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			var retS = "";
			int iLoops = 0;
			for (iLoops = 0; iLoops <= Information.UBound(bHash, 1); iLoops++)
				retS = retS + Strings.Right("0" + Conversion.Hex(bHash[iLoops]), 2);

			return retS;
		}

		// Same as above, byte arrays
		public static byte[] fMD5_Byte(string sIndata)
		{
			byte[] bHash;

			MD5Cng MD5CNG_hash = new MD5Cng();
			bHash = MD5CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			return bHash;
		}

		public static string fSHA1_String(string sIndata)
		{
			byte[] bHash;

			SHA1Cng SHA1CNG_hash = new SHA1Cng();
			bHash = SHA1CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			var retS = "";
			int iLoops = 0;
			for (iLoops = 0; iLoops <= Information.UBound(bHash, 1); iLoops++)
				retS = retS + Strings.Right("0" + Conversion.Hex(bHash[iLoops]), 2);

			return retS;


		}
		public static byte[] fSHA1_Byte(string sIndata)
		{
			byte[] bHash;

			SHA1Cng SHA1CNG_hash = new SHA1Cng();
			bHash = SHA1CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			return bHash;

		}


		// Same for SHA256
		public static string fSHA256_String_String(string sIndata)
		{
			byte[] bHash;

			SHA256Cng SHA256CNG_hash = new SHA256Cng();
			bHash = SHA256CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			var retS = "";
			int iLoops = 0;
			for (iLoops = 0; iLoops <= Information.UBound(bHash, 1); iLoops++)
				retS = retS + Strings.Right("0" + Conversion.Hex(bHash[iLoops]), 2);

			return retS;
		}
		public static byte[] fSHA256_String_Byte(string sIndata)
		{
			byte[] bHash;

			SHA256Cng SHA256CNG_hash = new SHA256Cng();
			bHash = SHA256CNG_hash.ComputeHash(Encoding.Unicode.GetBytes(sIndata));

			return bHash;

		}
		/// <summary>
		/// Hashes the bytes as given, with no text encoding; Module1 chains it 10000 times to
		/// derive its key.
		/// </summary>
		public static byte[] fSHA256_Byte_Byte(byte[] bIndata)
		{
			byte[] bHash;

			SHA256Cng SHA256CNG_hash = new SHA256Cng();
			bHash = SHA256CNG_hash.ComputeHash(bIndata);
			SHA256CNG_hash = null;

			return bHash;

		}
		public static string fSHA256_Byte_String(byte[] bIndata)
		{
			byte[] bHash;

			SHA256Cng SHA256CNG_hash = new SHA256Cng();
			bHash = SHA256CNG_hash.ComputeHash(bIndata);
			SHA256CNG_hash = null;

			var retS = "";
			int iLoops = 0;
			for (iLoops = 0; iLoops <= Information.UBound(bHash, 1); iLoops++)
				retS = retS + Strings.Right("0" + Conversion.Hex(bHash[iLoops]), 2);

			return retS;
		}

		// AES Encryption function. Insert plaintext byte array and key, returns
		// cipher text byte array
		public static byte[] fAESEncrypt_Byte(byte[] PlainTextBytes, byte[] KeyBytes)
		{
			byte[] encrypted;
			// RijndaelManaged defaults to a 128-bit block and PKCS7 padding; with the 32-byte
			// SHA-256 keys used here it acts as AES-256.
			RijndaelManaged RijndaelCipher = new RijndaelManaged();
			RijndaelCipher.Mode = CipherMode.CBC;

			encrypted = null;
			using (var Encryptor = RijndaelCipher.CreateEncryptor(KeyBytes, IV))
			{
				using (var msEncrypt = new System.IO.MemoryStream())
				{
					using (var csEncrypt = new CryptoStream(msEncrypt, Encryptor, CryptoStreamMode.Write))
					{

						csEncrypt.Write(PlainTextBytes, 0, PlainTextBytes.Length);
						// FlushFinalBlock writes the padded last block, so the output is the input
						// length rounded up to the next multiple of 16 and always gains at least
						// one byte: 100 bytes give 112, and 16 give 32.
						csEncrypt.FlushFinalBlock();

						encrypted = msEncrypt.ToArray();
						msEncrypt.Close();
						csEncrypt.Close();
					}
				}
			}

			RijndaelCipher.Clear();
			return encrypted;

		}


		// AES Decryption function with (byte array, byte key)
		public static byte[] fAESDecrypt_Byte(byte[] CipherTextBytes, byte[] KeyBytes)
		{
			int iCount;
			byte[] decrypted;
			RijndaelManaged RijndaelCipher = new RijndaelManaged();
			RijndaelCipher.Mode = CipherMode.CBC;

			// Plaintext is never longer than its ciphertext, so a buffer of ciphertext length is
			// large enough for the single Read.
			decrypted = new byte[CipherTextBytes.Length];
			iCount = 0;

			using (var Decryptor = RijndaelCipher.CreateDecryptor(KeyBytes, IV))
			{
				using (var msDecrypt = new System.IO.MemoryStream(CipherTextBytes))
				{
					using (var csDecrypt = new CryptoStream(msDecrypt, Decryptor, CryptoStreamMode.Read))
					{
						// The returned count excludes the stripped padding and is used below to
						// trim the buffer.
						iCount = csDecrypt.Read(decrypted, 0, decrypted.Length);
						msDecrypt.Close();
						csDecrypt.Close();
					}
				}
			}

			RijndaelCipher.Clear();
			Array.Resize(ref decrypted, iCount);
			return decrypted;
		}

		// AES Encryption wrapper for a file-to-file
		// Option parameter for output file name.
		// If no output filename, then original file will be overwritten (use with caution)
		public static void fAESEncrypt_File(string sFilename, byte[] bKeybytes, string sFilenameOut = "")
		{
			byte[] encFileData;
			byte[] bFileData;
			// A blank name, or a path that FileSystem.Dir cannot find, returns without writing
			// anything.
			if (Operators.CompareString(sFilename.Trim(), "", false) == 0)
			{
				// No filename supplied, exit gracefully
				return;
			}

			if (Operators.CompareString(FileSystem.Dir(sFilename, FileAttribute.Normal), "", false) == 0)
			{
				// No such file, exit gracefully
				return;
			}

			if (Operators.CompareString(sFilenameOut.Trim(), "", false) == 0)
			{
				sFilenameOut = sFilename;

			}

			bFileData = System.IO.File.ReadAllBytes(sFilename);
			encFileData = fAESEncrypt_Byte(bFileData, bKeybytes);
			System.IO.File.WriteAllBytes(sFilenameOut, encFileData);



		}


		// Same as above wrapper but for Decryption of the file
		public static void fAESDecrypt_File(string sFilename, byte[] bKeybytes, string sFilenameOut = "")
		{
			byte[] encFileData;
			byte[] decFileData;
			if (Operators.CompareString(sFilename.Trim(), "", false) == 0)
			{
				// No filename supplied, exit gracefully
				return;
			}

			if (Operators.CompareString(FileSystem.Dir(sFilename, FileAttribute.Normal), "", false) == 0)
			{
				// No such file, exit gracefully
				return;
			}

			if (Operators.CompareString(sFilenameOut.Trim(), "", false) == 0)
			{
				sFilenameOut = sFilename;
			}

			encFileData = System.IO.File.ReadAllBytes(sFilename);
			// Exceptions from reading or decrypting are not caught here and reach the caller.
			decFileData = fAESDecrypt_Byte(encFileData, bKeybytes);

			System.IO.File.WriteAllBytes(sFilenameOut, decFileData);

		}

		// String to bytes
		public static byte[] fStringToBytes(string sString)
		{
			// Characters outside ASCII become '?', so only plain ASCII text round-trips.
			return Encoding.ASCII.GetBytes(sString);
		}

		// Array of Bytes to string
		public static string fBytesToString(byte[] bBytes)
		{
			return Encoding.ASCII.GetString(bBytes);
		}

		// String to Base64
		public static string fString_B64(string sIndata)
		{
			// Uses UTF-8, unlike the UTF-16 of the hash helpers, so the same string gives
			// different bytes there.
			var bI = Encoding.UTF8.GetBytes(sIndata);
			return Convert.ToBase64String(bI);

		}
		public static string fB64_String(string sIndata)
		{
			// Invalid Base64 throws FormatException.
			var bI = Convert.FromBase64String(sIndata);
			return Encoding.UTF8.GetString(bI);

		}
	}
}
