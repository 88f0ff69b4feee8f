/*
 * AES encryption with a key and IV derived from a pass key and salt by PBKDF2 at 1000 iterations.
 * The string methods use the derived IV and produce Base64 of the UTF-16 text. The file methods
 * instead write a fresh random IV to the file, prefixed with its 4-byte length, followed by the
 * ciphertext, and read that IV back when decrypting. The byte-file methods convert the bytes to
 * Base64 first and pass the result through the text-file path. The same pass key and salt always
 * derive the same key, so data can only be decrypted by a helper built with identical inputs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NRosa.Core.Model;
using Synotec.Common;
using Synotec.Common.Utils;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Utils
{
	public class CryptoHelper
	{
		/// <summary>
		/// Measured in bits, so the key is 256 / 8 = 32 bytes.
		/// </summary>
		private const int KEY_LENGTH = 256;

		/// <summary>
		/// This default salt is replaced only when the constructor receives a non-empty salt.
		/// </summary>
		private byte[] Salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"); // let's try salt it up

		public byte[] CachedAesKey;
		public byte[] CachedAesIV;

		public CryptoHelper(string passKey, string salt = null)
		{
			if (salt.HasValue())
			{
				Salt = Encoding.UTF8.GetBytes(salt);
			}
			// Using PBKDF instead of simple SHA256 to protect against dictionary attacks on simple (= insecure!) passwords
			// 1000 PBKDF iterations are the bare minimum and not motivated by any specific reason. Increase for stronger security.
			var pbkdf = new Rfc2898DeriveBytes(passKey, Salt, 1000);
			// The key takes the first 32 derived bytes and the IV the next 16. Swapping the two
			// calls would change both values, and existing data would no longer decrypt.
			CachedAesKey = pbkdf.GetBytes(KEY_LENGTH / 8);
			CachedAesIV = pbkdf.GetBytes(128 / 8);
		}

		/// <summary>
		/// Returns null for null or empty input. Otherwise it Base64-decodes the input, pushes it
		/// through a write-mode decrypting stream into memory, and decodes the result as UTF-16. It
		/// reverses EncryptString only when the key and IV are the same.
		/// </summary>
		public string DecryptString(string encryptedText)
		{
			if (!encryptedText.HasValue())
				return null;
			// CachedAesKey is a public field and can be cleared after construction; this check
			// covers that case.
			if (CachedAesKey == null)
			{
				throw new Exception("CryptoHelper must be initialised before use");
			}
			using (var aes = Aes.Create())
			{
				aes.Key = CachedAesKey;
				aes.IV = CachedAesIV;

				using (var encryptedStream = new MemoryStream())
				using (var decryptionStream = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
				{
					var encryptedBytes = Convert.FromBase64String(encryptedText);
					decryptionStream.Write(encryptedBytes, 0, encryptedBytes.Length);
					// Finishing the final block removes the padding. Reading the memory stream
					// before this would lose the last block. A wrong key or corrupted data
					// surfaces here as a cryptographic exception.
					decryptionStream.FlushFinalBlock();
					var plainBytes = encryptedStream.ToArray();
					var plainText = Encoding.Unicode.GetString(plainBytes, 0, plainBytes.Length);
					return plainText;
				}
			}
		}

		public string EncryptString(string plainText)
		{
			if (!plainText.HasValue())
				return null;
			if (CachedAesKey == null)
			{
				throw new Exception("CryptoHelper must be initialised before use");
			}
			using (var aes = Aes.Create())
			{
				aes.Key = CachedAesKey;
				aes.IV = CachedAesIV;

				using (var encryptedStream = new MemoryStream())
				using (var encryptionStream = new CryptoStream(encryptedStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					// UTF-16 takes two bytes per character, and decryption must decode with the
					// same encoding.
					var plainBytes = Encoding.Unicode.GetBytes(plainText);
					encryptionStream.Write(plainBytes, 0, plainBytes.Length);
					encryptionStream.FlushFinalBlock();
					// The array is read after FlushFinalBlock, so the padded last block is
					// included.
					return Convert.ToBase64String(encryptedStream.ToArray());
				}
			}
		}

		/// <summary>
		/// Expects the layout that EncryptTextFile writes: a 4-byte IV length, the IV, then
		/// ciphertext, starting at the stream's current position. Disposing the CryptoStream also
		/// closes the FileStream it was given.
		/// </summary>
		public string DecryptTextFile(FileStream encryptedStream)
		{
			if (CachedAesKey == null)
			{
				throw new Exception("CryptoHelper must be initialised before use");
			}
			using (var aes = Aes.Create())
			{
				string plaintext = null;
				aes.Key = CachedAesKey;

				// Get the initialization vector from the encrypted stream
				aes.IV = ReadByteArray(encryptedStream);

				// Create a decrytor to perform the stream transform.
				using (var decryptionStream = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
				using (var srDecrypt = new StreamReader(decryptionStream, Encoding.Unicode))
				{
					plaintext = srDecrypt.ReadToEnd();
					srDecrypt.Close();
					decryptionStream.Close();
				}
				return plaintext;
			}
		}

		/// <summary>
		/// Returns null when the decrypted text is empty.
		/// </summary>
		public byte[] DecryptBytesFile(FileStream encryptedStream)
		{
			var plainBase64 = DecryptTextFile(encryptedStream);
			if (!plainBase64.HasValue())
				return null;
			return Convert.FromBase64String(plainBase64);
		}

		/// <summary>
		/// Aes.Create generates a random IV. The file gets that IV's length as 4 bytes, then the
		/// IV, then the ciphertext of the UTF-16 text. Closing the CryptoStream closes outputStream
		/// as well.
		/// </summary>
		public void EncryptTextFile(string plainText, FileStream outputStream)
		{
			if (CachedAesKey == null)
			{
				throw new Exception("CryptoHelper must be initialised before use");
			}
			using (var aes = Aes.Create())
			{
				aes.Key = CachedAesKey;

				// Write the initialization vector to the encrypted stream
				outputStream.Write(BitConverter.GetBytes(aes.IV.Length), 0, 4);
				outputStream.Write(aes.IV, 0, aes.IV.Length);

				using (var encrypt = new CryptoStream(outputStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					var plainBytes = Encoding.Unicode.GetBytes(plainText);
					encrypt.Write(plainBytes, 0, plainBytes.Length);
					encrypt.FlushFinalBlock();
					encrypt.Close();
				}
			}
		}

		/// <summary>
		/// The bytes become Base64 text first, so 3 input bytes become 4 characters, or 8 UTF-16
		/// bytes, before padding to a 16-byte cipher block.
		/// </summary>
		public void EncryptBytesFile(byte[] plainBytes, FileStream outputStream)
		{
			var plainBase64 = Convert.ToBase64String(plainBytes);
			EncryptTextFile(plainBase64, outputStream);
		}

		/// <summary>
		/// Reads a 4-byte length and then that many bytes. A read that returns fewer bytes than
		/// asked for raises an exception, whether the stream is short or returned a partial read.
		/// </summary>
		private byte[] ReadByteArray(Stream s)
		{
			byte[] rawLength = new byte[sizeof(int)];
			if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
			{
				throw new SystemException("Stream did not contain properly formatted byte array");
			}

			byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
			if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
			{
				throw new SystemException("Did not read byte array properly");
			}

			return buffer;
		}
	}
}
