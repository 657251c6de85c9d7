/*
 * Command-line tool that encrypts or decrypts a file with AES by applying the same Rijndael
 * transform over a chosen number of passes. Main reads six colon-style switches into static fields
 * and derives a 32-byte key and a 16-byte IV from SHA-512 hashes of the key and salt text. It then
 * hands off to EncryptOrDecryptFile, which chains the passes through numbered files beside the
 * output and deletes each predecessor. The last pass's file is renamed to the output path and the
 * input file is deleted. The streams are shared statics so the catch blocks can close whichever
 * pass was open when a failure happened.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace aescrypt
{
	[StandardModule]
	sealed class aesCrypto
	{
		private enum CryptoAction
		{
			ActionEncrypt = 1,
			ActionDecrypt = 2
		}

		static string strFileToEncrypt;
		static string strFileToDelete;
		static string strOutputEncrypt;
		static string strOutputDecrypt;

		static string strCrypt;
		static string strInput;
		static string strOutput;
		static string strKey;
		static string strSalt;
		static string strIterations;

		/// <summary>
		/// Start value for the pass counter; EncryptOrDecryptFile receives it as a parameter, so
		/// its increments change only the local copy.
		/// </summary>
		static int intIterationsLoop = 1;

		/// <summary>
		/// Held at class level so the general catch block can close the streams of the pass that
		/// failed.
		/// </summary>
		static FileStream fsInput;
		static FileStream fsOutput;

		/// <summary>
		/// Element 0 is the program path; it is scanned along with the rest but matches no switch
		/// prefix.
		/// </summary>
		static string[] cla = Environment.GetCommandLineArgs();

		[STAThread]
		public static void Main()
		{
			Console.WriteLine("\r\naescrypt.exe - provided by cryptotools.example");
			Console.WriteLine("------------------------------------------------------------------------------");

			if (cla.Length > 1)
			{
				foreach (string arg in cla)
				{
					if (arg.StartsWith("-crypt:"))
					{
						// InStr is 1-based, so its result equals the 0-based index just after the
						// first colon: for "-input:C:\a.txt" it returns 7 and Substring(7) yields
						// "C:\a.txt", keeping later colons in the value.
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strCrypt = arg.Substring(intPosition + ":".Length - 1);
					}

					if (arg.StartsWith("-input:"))
					{
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strInput = arg.Substring(intPosition + ":".Length - 1);
					}

					if (arg.StartsWith("-output:"))
					{
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strOutput = arg.Substring(intPosition + ":".Length - 1);
					}

					if (arg.StartsWith("-key:"))
					{
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strKey = arg.Substring(intPosition + ":".Length - 1);
					}

					if (arg.StartsWith("-salt:"))
					{
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strSalt = arg.Substring(intPosition + ":".Length - 1);
					}

					if (arg.StartsWith("-iterations:"))
					{
						int intPosition = Strings.InStr(arg, ":", CompareMethod.Binary);
						strIterations = arg.Substring(intPosition + ":".Length - 1);
					}
				}
			}

			// Strings.Len returns 0 for a null string, so any switch never given fails this check
			// and the usage text is printed.
			if ((Strings.Len(strCrypt) > 0) && (Strings.Len(strInput) > 0) && (Strings.Len(strOutput) > 0) && (Strings.Len(strKey) > 0) && (Strings.Len(strSalt) > 0) && (Strings.Len(strIterations) > 0))
			{
				byte[] bytKey = CreateKey(strKey);
				byte[] bytSalt = CreateSalt(strSalt);

				// A -crypt value other than en or de passes the check above and prints the
				// settings, but then runs neither branch below.
				if (strCrypt == "en")
				{
					Console.WriteLine("Crypt:      Encrypt");					
				}
				else if (strCrypt == "de")
				{
					Console.WriteLine("Crypt:      Decrypt");
				}

				Console.WriteLine("Input:      " + strInput);
				Console.WriteLine("Output:     " + strOutput);
				Console.WriteLine("Key:        " + strKey);
				Console.WriteLine("Salt:       " + strSalt);
				Console.WriteLine("Iterations: " + strIterations);
				Console.WriteLine("");

				if (strCrypt == "en")
				{
					// Conversions.ToInteger throws on a non-numeric -iterations value, and that
					// happens here, outside the try block in EncryptOrDecryptFile.
					EncryptOrDecryptFile(strInput, strOutput, bytKey, bytSalt, CryptoAction.ActionEncrypt, Conversions.ToInteger(strIterations), intIterationsLoop);
				}
				else if (strCrypt == "de")
				{
					EncryptOrDecryptFile(strInput, strOutput, bytKey, bytSalt, CryptoAction.ActionDecrypt, Conversions.ToInteger(strIterations), intIterationsLoop);
				}

			}
			else
			{
				Console.WriteLine("Error: Missing arguments. Please make sure you have specified all arguments:\r\n\r\n");
				Console.WriteLine("aescrypt.exe\r\n");
				Console.WriteLine("  -crypt:de|en           ' de = Decrypt, en = Encrypt");
				Console.WriteLine("  -input:inputfile.txt   ' Specify your inputfile");
				Console.WriteLine("  -output:outputfile.txt ' Specify your outputfile");
				Console.WriteLine("  -key:YourKey           ' Specify your key");
				Console.WriteLine("  -salt:YourSalt         ' Specify your salt");
				Console.WriteLine("  -iterations:2048       ' Specify how many iterations\r\n\r\n");
			}
		}

		private static byte[] CreateKey(string strKey)
		{
			char[] chrTmp = strKey.ToCharArray();
			byte[] bytKey = new byte[chrTmp.GetUpperBound(0) + 1];
			int intCtr = 0;
			int intLoopTmp = chrTmp.GetUpperBound(0);

			for (intCtr = 0; intCtr <= intLoopTmp; intCtr++)
			{
				// Strings.Asc gives the character's code in the current ANSI code page and the
				// cast keeps its low 8 bits, so the key bytes depend on the system code page.
				bytKey[intCtr] = (byte)Strings.Asc(chrTmp[intCtr]);
			}

			// SHA-512 yields 64 bytes; the first 32 become the 256-bit AES key.
			SHA512Managed objHash = new SHA512Managed();
			byte[] bytTmp = objHash.ComputeHash(bytKey);

			byte[] bytHashKey = new byte[32];
			intCtr = 0;
			do
			{
				bytHashKey[intCtr] = bytTmp[intCtr];
				intCtr = intCtr + 1;
			} while (intCtr <= 31);

			return bytHashKey;
		}

		private static byte[] CreateSalt(string strSalt)
		{
			char[] chrTmp = strSalt.ToCharArray();
			byte[] bytSalt = new byte[chrTmp.GetUpperBound(0) + 1];
			int intCtr = 0;

			int intLoopTmp = chrTmp.GetUpperBound(0);

			for (intCtr = 0; intCtr <= intLoopTmp; intCtr++)
			{
				bytSalt[intCtr] = (byte)Strings.Asc(chrTmp[intCtr]);
			}

			SHA512Managed objHash = new SHA512Managed();
			byte[] bytTmp = objHash.ComputeHash(bytSalt);

			byte[] bytHashSalt = new byte[16];

			// Bytes 32 to 47 of the salt's hash become the 16 bytes passed as the IV to
			// CreateEncryptor and CreateDecryptor, matching RijndaelManaged's default 128-bit
			// block size.
			intCtr = 32;
			do
			{
				bytHashSalt[intCtr - 32] = bytTmp[intCtr];
				intCtr = intCtr + 1;
			} while (intCtr <= 47);

			return bytHashSalt;
		}

		/// <summary>
		/// Records ex in the VB Err object and returns true, so it can run inside an exception
		/// filter and make Err().Number describe ex.
		/// </summary>
		private static bool SetProjectError(Exception ex)
		{
			ProjectData.SetProjectError(ex);
			return true;
		}

		private static void EncryptOrDecryptFile(string strInputFile, string strOutputFile, byte[] bytKey, byte[] bytSalt, CryptoAction Direction, int intIterations, int intIterationsLoop)
		{
			try
			{

				// Pass N reads pass N-1's file (the input on pass 1) and writes output.N; with
				// -iterations:3 and output out.bin, the chain is input, out.bin.1, out.bin.2,
				// out.bin.3, then out.bin. Every layer uses the same key and IV, so decryption
				// needs the same key, salt and count.
				do
				{ 
					if (intIterationsLoop == 1)
					{
						fsInput = new FileStream(strInputFile, FileMode.Open, FileAccess.Read);
						fsOutput = new FileStream(strOutputFile + "." + Conversions.ToString(intIterationsLoop), FileMode.OpenOrCreate, FileAccess.Write);
						// Truncates a leftover out.1, since OpenOrCreate keeps existing content.
						fsOutput.SetLength(0);
					}
					else
					{
						int intLoop = intIterationsLoop - 1;

						fsInput = new FileStream(strOutputFile + "." + Conversions.ToString(intLoop), FileMode.Open, FileAccess.Read);
						fsOutput = new FileStream(strOutputFile + "." + Conversions.ToString(intIterationsLoop), FileMode.OpenOrCreate, FileAccess.Write);
					}

					byte[] bytBuffer = new byte[4096 + 1];
					int intBytesRead = 0;
					long lngBytesProcessed = 0;
					long lngFileLength = fsInput.Length;
					int intReadSize = 4096;

					RijndaelManaged objRijndael = new RijndaelManaged();
					CryptoStream objCryptoStream = null;

					switch (Direction)
					{
						case CryptoAction.ActionEncrypt:
							objCryptoStream = new CryptoStream(fsOutput, objRijndael.CreateEncryptor(bytKey, bytSalt), CryptoStreamMode.Write);
							break;

						case CryptoAction.ActionDecrypt:
							objCryptoStream = new CryptoStream(fsOutput, objRijndael.CreateDecryptor(bytKey, bytSalt), CryptoStreamMode.Write);
							break;
					}



					// Reads until the count reaches the length captured before the loop; a short
					// final read writes only intBytesRead bytes.
					while (lngBytesProcessed < lngFileLength)
					{
						intBytesRead = fsInput.Read(bytBuffer, 0, intReadSize);
						objCryptoStream.Write(bytBuffer, 0, intBytesRead);
						lngBytesProcessed = lngBytesProcessed + intBytesRead;

					}


					// Closing the CryptoStream writes the final padded block; when decrypting with
					// a wrong key, a CryptographicException usually surfaces here and reaches the
					// general catch.
					objCryptoStream.Close();
					fsInput.Close();
					fsOutput.Close();

					if (Direction == CryptoAction.ActionEncrypt)
					{
						Console.WriteLine(Conversions.ToString(intIterationsLoop) + ": Bytes processed = " + lngBytesProcessed.ToString());
					}
					else
					{
						Console.WriteLine(Conversions.ToString(intIterationsLoop) + ": Bytes processed = " + lngBytesProcessed.ToString());
					}

					if (intIterationsLoop > 1)
					{
						strFileToDelete = strOutputFile + "." + Conversions.ToString(intIterationsLoop - 1);

						if (File.Exists(strFileToDelete) == true)
						{
							File.Delete(strFileToDelete);
							Console.WriteLine(Conversions.ToString(intIterationsLoop) + ": Cleanup = " + strFileToDelete + " deleted");
						}
					}

					// A count of 0 or less still runs one pass, because the loop tests at its end,
					// but never matches here, so out.1 stays in place and the input is kept.
					if (intIterationsLoop == intIterations)
					{
						if (File.Exists(strOutputFile + "." + Conversions.ToString(intIterationsLoop)) == true)
						{
							// The target is the static strOutput, which Main set to the same value
							// as strOutputFile.
							File.Move(strOutputFile + "." + Conversions.ToString(intIterationsLoop), strOutput);
							Console.WriteLine(Conversions.ToString(intIterationsLoop) + ": Output = " + strOutput);
						}
					}

					// The input file is deleted only once the final pass has been written.
					if (intIterationsLoop == intIterations)
					{
						strFileToDelete = strInputFile;

						if (File.Exists(strFileToDelete) == true)
						{
							File.Delete(strFileToDelete);
							Console.WriteLine(Conversions.ToString(intIterationsLoop) + ": Cleanup = " + strFileToDelete + " deleted");
						}
					}

					intIterationsLoop = intIterationsLoop + 1;

				} while (intIterationsLoop <= intIterations);

				Console.WriteLine("\r\nComplete!");
			}
			catch (Exception ex) when (SetProjectError(ex) && Information.Err().Number == 53)
			{
				Console.WriteLine("Error: " + Information.Err().Description + "\r\n");
				ProjectData.ClearProjectError();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				if (fsInput != null)
				{
					fsInput.Close();
				}
				if (fsOutput != null)
				{
					fsOutput.Close();
				}

				if (Direction == CryptoAction.ActionDecrypt)
				{
					// intIterationsLoop still holds the failing pass, so this removes that pass's
					// partial out.N, and FileInfo.Delete does nothing if the file is absent. The
					// preceding pass's file, if any, stays on disk.
					FileInfo objFileInfo = new FileInfo(strOutputFile + "." + Conversions.ToString(intIterationsLoop));
					objFileInfo.Delete();

					Console.WriteLine("Error: Please check to make sure that you entered the correct password\r\n");
				}
				else
				{
					FileInfo objFileInfo = new FileInfo(strOutputFile + "." + Conversions.ToString(intIterationsLoop));
					objFileInfo.Delete();
					Console.WriteLine("Error: This file cannot be encrypted\r\n");
				}
				ProjectData.ClearProjectError();
			}
		}
	}
}
