namespace Telbebex.Framework.ExportProviders.Services
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Xml.Linq;
	using Telbebex.Framework.Core.Common;
	using Telbebex.Framework.Core.Interfaces.Services;
	using Telbebex.Framework.Core.Interfaces.Visual;
	using Telbebex.Framework.Translation;
	using Unity;
	using Microsoft.Win32;

	/// <summary>
	/// Provides the base file service providing common methods for file operations
	/// </summary>
	/// <remarks>
	/// This class should not be instantiated directly!
	/// </remarks>
	public class BaseFileService : IFileService
	{
		/// <summary>
		/// The container
		/// </summary>
		private IUnityContainer container;

		/// <summary>
		/// Initializes a new instance of the <see cref="BaseFileService"/> class
		/// </summary>
		/// <param name="container">Asigns the unity container</param>
		public BaseFileService(IUnityContainer container)
		{
			this.container = container;
		}

		/// <summary>
		/// Adds the specified value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <exception cref="NotImplementedException">
		/// </exception>
		public void Add(string value)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Appends the specified file name.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="value">The string value.</param>
		/// <param name="encodingType">Type of the encoding.</param>
		/// <param name="fileEndSymbol">The file end symbol.</param>
		/// <returns> indicating a successful save </returns>
		public bool? Append(string fileName, string value, EncodingTypes encodingType = EncodingTypes.OEM866, char fileEndSymbol = '\0')
		{
			// An open dialog is used because the chosen file must already exist: FileMode.Open
			// throws otherwise. DefaultExt comes from the last three characters, so "data.txt"
			// gives ".txt".
			var openFileDialog = new OpenFileDialog();
			if (fileName.Length > 0)
			{
				openFileDialog.DefaultExt = "." + fileName.Substring(fileName.Length - 3);
				FileInfo file = new FileInfo(fileName);
				if (file.Directory != null)
				{
					openFileDialog.InitialDirectory = file.Directory.FullName;
				}
				else
				{
					// A path with no parent directory is used as the initial directory as it is.
					openFileDialog.InitialDirectory = fileName;
				}

				openFileDialog.FileName = fileName;
			}

			bool? result = openFileDialog.ShowDialog();

			if (result == true)
			{
				var fileToSave = openFileDialog.FileName;
				if (fileToSave.Length == 0)
				{
					return false;
				}

				int fileSize = 0;
				int readbytes = 0;
				byte[] existingByteArray;
				byte[] resultByteArray;
				string resultString;

				using (FileStream fileStream = new FileStream(fileToSave, FileMode.Open))
				{
					var fileByteArray = new byte[fileStream.Length];
					fileSize = (int)fileStream.Length;

					// Read may return fewer bytes than asked, so it loops until the file is read
					// or the stream ends.
					while (fileSize > 0)
					{
						int n = fileStream.Read(fileByteArray, 0, fileSize);
						if (n == 0)
						{
							break;
						}

						readbytes += n;
						fileSize -= n;
					}

					// Removes every byte equal to fileEndSymbol anywhere in the file, not only at
					// its end. Symbols above 255 never match a byte.
					existingByteArray = fileByteArray.Where(b => b != fileEndSymbol).ToArray();
					fileSize = existingByteArray.Length;
				}

				// The new text is always encoded as code page 866. The whole content is then
				// decoded and rewritten in encodingType, overwriting the file.
				resultByteArray = Combine(existingByteArray, Encoding.GetEncoding(866).GetBytes(value));

				resultString = Encoding.GetEncoding(866).GetString(resultByteArray);
				this.WriteToFile(fileToSave, resultString, encodingType, false);
			}

			return result;
		}

		/// <summary>
		/// Appends the specified file path.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="value">The value.</param>
		/// <param name="encodingType">Type of the encoding.</param>
		/// <param name="fileEndSymbol">The file end symbol.</param>
		/// <returns>
		///   <c>true</c> if the save operation succeeded - otherwise <c>false</c>
		/// </returns>
		/// <exception cref="NotImplementedException">
		/// </exception>
		public bool? Append(string filePath, string fileName, string value, EncodingTypes encodingType = EncodingTypes.OEM866, char fileEndSymbol = '\0')
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Creates the file content.
		/// </summary>
		/// <typeparam name="TProvider">The type of the provider.</typeparam>
		/// <param name="dictionaries">The dictionaries.</param>
		/// <returns>The file content.</returns>
		public string CreateFileContent<TProvider>(IList<IDictionary<string, object>> dictionaries)
		{
			IProviderService provider;
			// TProvider is only compared with the two interfaces, and any other type falls back to
			// text output.
			if (typeof(TProvider) == typeof(IXMLFileService))
			{
				provider = new XMLFileService();
			}
			else if(typeof(TProvider) == typeof(ITextFileService))
			{
				provider = new TextFileService();
			}
			else
			{
				provider = new TextFileService();
			}

			return provider.CreateFileContent(dictionaries);
		}

		/// <summary>
		/// Saves the specified file name.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="xmlElement">The XML string.</param>
		/// <returns> indicating a successful save </returns>
		public bool? Save(string fileName, XElement xmlElement)
		{
			var saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = fileName;

			// An empty name returns false before any dialog is shown.
			if (fileName.Length == 0)
			{
				return false;
			}

			saveFileDialog.DefaultExt = "." + fileName.Substring(fileName.Length - 3);
			bool? dialogResult = saveFileDialog.ShowDialog();
			if (dialogResult == true)
			{
				xmlElement.Save(saveFileDialog.FileName);
			}

			return dialogResult;
		}
		
		/// <summary>
		/// Saves the file content without file current directory
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileText">The file text.</param>
		/// <param name="encodingType">Type of the encoding.</param>
		/// <returns>
		///   <c>true</c> if the save operation succeeded - otherwise <c>false</c>
		/// </returns>
		public bool? Save(string fileName, string fileText, EncodingTypes encodingType = EncodingTypes.OEM866)
		{
			var saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = fileName;

			if (fileName.Length == 0)
			{
				return false;
			}

			saveFileDialog.DefaultExt = "." + fileName.Substring(fileName.Length - 3);
			bool? dialogResult = saveFileDialog.ShowDialog();
			if (dialogResult == true)
			{
				this.WriteToFile(saveFileDialog.FileName, fileText, encodingType, false);
			}

			return dialogResult;
		}

		/// <summary>
		/// Saves the specified tx object in Text format.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileText">The file text.</param>
		/// <param name="encodingType">Setting the encoding type</param>
		/// <returns>
		///   true, when file saving is succeeded.
		/// </returns>
		/// <exception cref="Exception"></exception>
		public bool? Save(string filePath, string fileName, string fileText, EncodingTypes encodingType = EncodingTypes.OEM866)
		{
			var saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = fileName;

			if (fileName.Length == 0)
			{
				return false;
			}

			// The last three characters are kept if they start with ".", so "a.cs" gives ".cs" and
			// "a.txt" gives ".txt".
			string ext = fileName.Substring(fileName.Length - 3);
			if (ext.Substring(0, 1) == ".")
			{
				saveFileDialog.DefaultExt = ext;
			}
			else
			{
				saveFileDialog.DefaultExt = "." + ext;
			}

			if (filePath.Length > 0)
			{
				saveFileDialog.InitialDirectory = filePath;
			}

			bool? dialogResult;
			try
			{
				dialogResult = saveFileDialog.ShowDialog();
			}
			catch (Exception)
			{
				throw;
			}

			if (dialogResult == true)
			{
				this.WriteToFile(saveFileDialog.FileName, fileText, encodingType, false);
			}

			return dialogResult;
		}

		/// <summary>
		/// Saves the file default.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileText">The file text.</param>
		/// <param name="append">if set to <c>true</c> [append].</param>
		private void FileSaveDefault(string fileName, string fileText, bool append)
		{
			try
			{
				// Create truncates an existing file, and Append adds to its end.
				using (FileStream outputFile = new FileStream(fileName, append ? FileMode.Append : FileMode.Create))
				{
					outputFile.Write(Encoding.GetEncoding(866).GetBytes(fileText), 0, fileText.Length);
				}
			}
			catch (IOException)
			{
				// An IOException is shown as a warning and not passed on, so the caller still gets
				// the dialog result.
				this.container.Resolve<IDialogWindowManagerService>().ShowMessageBox(
					string.Format(Translator.GetString("strFileOpenedOrCorrupted"), fileName),
					Translator.GetString("strFileOpenedOrCorruptedHeader"),
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Saves the lines to file.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileText">The file text.</param>
		private void SaveLinesToFile(string fileName, string fileText)
		{
			try
			{
				// The Mik path always overwrites and writes through code page 1251 the bytes made
				// by TranslateStringToMIK.
				StreamWriter outputFile = new StreamWriter(fileName, false, Encoding.GetEncoding(1251));
				outputFile.Write(this.TranslateStringToMIK(fileText));
				outputFile.Close();
			}
			catch (UnauthorizedAccessException)
			{
				throw;
			}
		}

		/// <summary>
		/// Transforms the string to MIK encoding.
		/// </summary>
		/// <param name="unicodeString">The Unicode string.</param>
		/// <returns>The converted string</returns>
		private string TranslateStringToMIK(string unicodeString)
		{
			// Encodes as 866, moves bytes 224–239 down by 48 to 176–191, then reads the bytes as
			// 1251 characters. Writing those characters as 1251 reproduces the adjusted bytes.
			Encoding oem866 = Encoding.GetEncoding(866);
			Encoding win1251 = Encoding.GetEncoding(1251);
			Encoding unicode = Encoding.Unicode;
			byte[] unicodeBytes = unicode.GetBytes(unicodeString);
			byte[] oemBytes = Encoding.Convert(unicode, oem866, unicodeBytes);

			for (int i = 0; i < oemBytes.Length; i++)
			{
				if (oemBytes[i] >= 224 && oemBytes[i] <= 239)
				{
					oemBytes[i] = (byte)(oemBytes[i] - 48);
				}
			}

			// Both code pages are single-byte, so the character count equals the byte count.
			char[] win1251Chars = new char[oem866.GetCharCount(oemBytes, 0, oemBytes.Length)];
			win1251.GetChars(oemBytes, 0, oemBytes.Length, win1251Chars, 0);

			return new string(win1251Chars);
		}

		/// <summary>
		/// Writes to file.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fileText">The file text.</param>
		/// <param name="encodingType">Type of the encoding.</param>
		/// <param name="append">if set to <c>true</c> [append].</param>
		private void WriteToFile(string fileName, string fileText, EncodingTypes encodingType, bool append)
		{
			FileInfo file = new FileInfo(fileName);
			// Unknown encoding types take the 866 path, and Mik ignores append.
			switch (encodingType)
			{
				case EncodingTypes.OEM866:
					this.FileSaveDefault(file.FullName, fileText, append);
					break;
				case EncodingTypes.Mik:
					this.SaveLinesToFile(file.FullName, fileText);
					break;
				default:
					this.FileSaveDefault(file.FullName, fileText, append);
					break;
			}
		}

		/// <summary>
		/// Combines the specified byte arrays.
		/// </summary>
		/// <param name="a">The first array.</param>
		/// <param name="b">The second array.</param>
		/// <returns>a byte array containing the elements of the arrays a and b</returns>
		private byte[] Combine(byte[] a, byte[] b)
		{
			// Bytes of a come first, then bytes of b.
			byte[] result = new byte[a.Length + b.Length];
			Buffer.BlockCopy(a, 0, result, 0, a.Length);
			Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
			return result;
		}
	}
}
