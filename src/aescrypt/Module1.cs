/*
 * Encrypts a file into a text file holding the original length minus one, a pipe and the Base64
 * ciphertext, or turns such a file back into bytes. Main reads the operator, path and passphrase,
 * and derives a 32-byte key by repeated hashing through NetCryptoWrapper. It stores the key's
 * leading bytes in the wrapper's static IV and then calls the wrapper's AES byte functions, which
 * read that IV, so it must be set first.
 */
using System;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace AESCrypt
{
	internal static class Module1
	{

		[STAThread]
		public static void Main()
		{
			// Element 0 is the program path, so user arguments start at index 1; a missing
			// argument throws inside its try block and leaves the variable empty.
			string[] argv = Environment.GetCommandLineArgs();
			string sOperator = "";
			string sFilename = "";
			string passphrase = "";
			try
			{
				sOperator = Strings.UCase(argv[1]);
			}
			catch (Exception ex1)
			{
				ProjectData.SetProjectError(ex1);
				ProjectData.ClearProjectError();
			}
			try
			{
				sFilename = argv[2];
			}
			catch (Exception ex1)
			{
				ProjectData.SetProjectError(ex1);
				ProjectData.ClearProjectError();
			}
			try
			{
				passphrase = argv[3];
			}
			catch (Exception ex1)
			{
				ProjectData.SetProjectError(ex1);
				ProjectData.ClearProjectError();
			}
			// Non-short-circuit | tests all three; any empty argument prints usage and ends the
			// process.
			if (sOperator == "" | sFilename == "" | passphrase == "")
			{
				Console.WriteLine("Usage: AESCrypt OPERATOR FILENAME PASSPHRASE");
				Console.WriteLine("Operator: -E = Encrypt, -D = Decrypt. Max filesize = 64 MB.");
				Console.WriteLine("Uses Base64 as a integrity container so files become larger.");
				ProjectData.EndApp();
			}
			// The operator was upper-cased above, so lower-case -e and -d are accepted too.
			if (!(sOperator == "-E" | sOperator == "-D"))
			{
				Console.WriteLine("No such operator.");
				ProjectData.EndApp();
			}

			byte[] bFilebytes = new byte[] { 0 };
			string sEncryptedText = "";
			try
			{
				switch (sOperator)
				{
					case "-E":
						{
							bFilebytes = File.ReadAllBytes(sFilename);
							break;
						}

					case "-D":
						{
							sEncryptedText = File.ReadAllText(sFilename);
							break;
						}
				}
			} // of try
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Console.WriteLine("Failed to read file: " + sFilename);
				ProjectData.EndApp();
				ProjectData.ClearProjectError();
			}
			byte[] pass = new byte[] { 0 };
			try
			{
				// SHA-256 of the passphrase's UTF-16 bytes, then 10000 more SHA-256 rounds (N runs
				// 0 to 9999), giving a 32-byte AES-256 key.
				pass = NetCryptoWrapper.fSHA256_String_Byte(passphrase);
				int N = 0;
				do
				{
					pass = NetCryptoWrapper.fSHA256_Byte_Byte(pass);
					N += 1;
				}
				while (N <= 9999);
			}
			// of try
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Console.WriteLine("Failed to generate hash from passphrase.");
				ProjectData.EndApp();
				ProjectData.ClearProjectError();
			}
			// Array.Resize makes a new array, so the IV holds a copy of the key's leading bytes
			// and pass itself is unchanged.
			NetCryptoWrapper.IV = pass;
			Array.Resize(ref NetCryptoWrapper.IV, 17);

			string[] recoveredStringArray = new string[] { Conversions.ToString(0) };
			long iOriginalLen = 0L;
			byte[] encryptedBytes = new byte[] { 0 };
			try
			{
				switch (sOperator)
				{
					case "-E":
						{
							Console.WriteLine("Encrypting " + sFilename + "...");
							encryptedBytes = NetCryptoWrapper.fAESEncrypt_Byte(bFilebytes, pass);
							// For a 1000-byte file the header is 999, which the -D branch turns
							// back into 1000.
							File.WriteAllText(sFilename + ".AES", checked(FileSystem.FileLen(sFilename) - 1L).ToString() + "|" + Convert.ToBase64String(encryptedBytes));
							break;
						}

					case "-D":
						{
							Console.WriteLine("Decrypting " + sFilename + "...");
							// Base64 never contains '|', so element 1 is the whole ciphertext.
							recoveredStringArray = sEncryptedText.Split('|');
							iOriginalLen = Conversions.ToLong(recoveredStringArray[0]);
							encryptedBytes = NetCryptoWrapper.fAESDecrypt_Byte(Convert.FromBase64String(recoveredStringArray[1]), pass);
							// Stored length plus one restores the original size of the decrypted
							// bytes.
							Array.Resize(ref encryptedBytes, checked((int)iOriginalLen + 1));
							// Every ".AES" is removed, so photo.jpg.AES becomes photo.jpg.
							File.WriteAllBytes(sFilename.Replace(".AES", ""), encryptedBytes);
							break;
						}
				} // of switch
			} // of try
			catch (Exception ex)
			{
				// The error is printed with its message, and Main then returns normally.
				ProjectData.SetProjectError(ex);
				Console.WriteLine("Encrypt / Decrypt failed. Check parameters." + Constants.vbCrLf + ex.Message);
				ProjectData.ClearProjectError();
			}
		}
	}
}
