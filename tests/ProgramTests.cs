/*
 * Builds the two console programs' paths and runs each under mono in a fresh temporary folder,
 * capturing only standard output. Each test writes seeded random input with MakeFile, runs a
 * program through AESCrypt or Aescrypt, then checks the printed text and the folder's files. The
 * checks cover a round trip back to the original bytes, and error cases that must leave existing
 * files untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AESCrypt.Tests
{
	// Runs the two built programs under mono, as a user types them, in a temporary folder.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own empty folder, and
		/// Dispose removes it recursively.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("aescrypt-tests").FullName;

		public void Dispose() => Directory.Delete(dir, true);

		static string Exe(string project, string name)
		{
			// tests/bin/<Configuration>/net10.0/ -> src/<project>/bin/<Configuration>/net48/<name>.exe
			var outDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			var root = outDir.Parent.Parent.Parent.Parent.FullName;
			return Path.Combine(root, "src", project, "bin", outDir.Parent.Name, "net48", name + ".exe");
		}

		string Run(string project, string name, params string[] args)
		{
			var start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
			start.ArgumentList.Add(Exe(project, name));
			// ArgumentList keeps each argument as one entry, so "my passphrase" stays a single
			// argument despite its space.
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			using var process = Process.Start(start);
			// Reading all output before waiting keeps a full output pipe from stalling the child
			// process. Standard error is not redirected, so every message the tests check must
			// come from standard output.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		string AESCrypt(params string[] args) => Run("aescrypt", "AESCrypt", args);
		string Aescrypt(params string[] args) => Run("aesCrypto", "aescrypt", args);
		string InDir(string file) => Path.Combine(dir, file);

		byte[] MakeFile(string file, int length)
		{
			var data = new byte[length];
			// Seeding with the length makes the bytes repeat from run to run for a given size.
			new Random(length).NextBytes(data);
			File.WriteAllBytes(InDir(file), data);
			return data;
		}

		[Fact]
		public void AESCryptEncryptsAndDecryptsAFile()
		{
			var data = MakeFile("data.bin", 5000);

			Assert.Contains("Encrypting data.bin...", AESCrypt("-E", "data.bin", "my passphrase"));
			// For the 5000-byte input, the .AES text begins with 4999 and a bar.
			Assert.StartsWith("4999|", File.ReadAllText(InDir("data.bin.AES")));
			// Deleting the plain file proves that decryption recreates it from the .AES file
			// alone.
			File.Delete(InDir("data.bin"));

			Assert.Contains("Decrypting data.bin.AES...", AESCrypt("-d", "data.bin.AES", "my passphrase"));
			Assert.Equal(data, File.ReadAllBytes(InDir("data.bin")));
		}

		[Fact]
		public void AESCryptReportsItsErrors()
		{
			Assert.Contains("Usage: AESCrypt OPERATOR FILENAME PASSPHRASE", AESCrypt());
			// The tests pass -E, -d and -D, so the operator letter's case does not matter.
			Assert.Contains("No such operator.", AESCrypt("-X", "data.bin", "pass"));
			Assert.Contains("Failed to read file: missing.bin", AESCrypt("-E", "missing.bin", "pass"));

			MakeFile("data.bin", 3000);
			AESCrypt("-E", "data.bin", "right");
			var encrypted = File.ReadAllText(InDir("data.bin.AES"));
			File.Delete(InDir("data.bin"));
			Assert.Contains("Encrypt / Decrypt failed. Check parameters.", AESCrypt("-D", "data.bin.AES", "wrong"));
			// A wrong passphrase leaves the .AES file as it was and writes no plain file.
			Assert.Equal(encrypted, File.ReadAllText(InDir("data.bin.AES")));
			Assert.False(File.Exists(InDir("data.bin")));
		}

		[Fact]
		public void AescryptEncryptsAndDecryptsOverSeveralIterations()
		{
			var data = MakeFile("in.bin", 6000);

			var output = Aescrypt("-crypt:en", "-input:in.bin", "-output:enc.bin", "-key:K1", "-salt:S1", "-iterations:3");
			Assert.Contains("3: Output = enc.bin", output);
			Assert.Contains("Complete!", output);
			// After three rounds the folder holds only enc.bin, so the input and any intermediate
			// files are gone.
			Assert.Equal(new[] { InDir("enc.bin") }, Directory.GetFiles(dir));

			Aescrypt("-crypt:de", "-input:enc.bin", "-output:out.bin", "-key:K1", "-salt:S1", "-iterations:3");
			Assert.Equal(new[] { InDir("out.bin") }, Directory.GetFiles(dir));
			Assert.Equal(data, File.ReadAllBytes(InDir("out.bin")));
		}

		[Fact]
		public void AescryptReportsItsErrorsAndKeepsItsInput()
		{
			Assert.Contains("Error: Missing arguments.", Aescrypt("-crypt:en", "-input:in.bin", "-output:enc.bin", "-key:K1", "-salt:S1"));
			Assert.Contains("Error: Could not find file", Aescrypt("-crypt:en", "-input:missing.bin", "-output:enc.bin", "-key:K1", "-salt:S1", "-iterations:2"));

			var data = MakeFile("in.bin", 4000);
			Aescrypt("-crypt:en", "-input:in.bin", "-output:enc.bin", "-key:K1", "-salt:S1", "-iterations:2");
			var encrypted = File.ReadAllBytes(InDir("enc.bin"));

			Assert.Contains("Error: Please check to make sure that you entered the correct password",
				Aescrypt("-crypt:de", "-input:enc.bin", "-output:out.bin", "-key:BAD", "-salt:S1", "-iterations:2"));
			// A wrong key writes no out.bin and leaves enc.bin byte-for-byte the same.
			Assert.Equal(new[] { InDir("enc.bin") }, Directory.GetFiles(dir));
			Assert.Equal(encrypted, File.ReadAllBytes(InDir("enc.bin")));

			Aescrypt("-crypt:de", "-input:enc.bin", "-output:out.bin", "-key:K1", "-salt:S1", "-iterations:2");
			Assert.Equal(data, File.ReadAllBytes(InDir("out.bin")));

			File.WriteAllText(InDir("taken.bin"), "taken");
			// An output name that already exists is refused, and both the input and that file keep
			// their content.
			Assert.Contains("Error: This file cannot be encrypted",
				Aescrypt("-crypt:en", "-input:out.bin", "-output:taken.bin", "-key:K1", "-salt:S1", "-iterations:2"));
			Assert.Equal(data, File.ReadAllBytes(InDir("out.bin")));
			Assert.Equal("taken", File.ReadAllText(InDir("taken.bin")));
		}
	}
}
