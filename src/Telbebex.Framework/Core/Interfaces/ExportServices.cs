namespace Telbebex.Framework.Core.Interfaces.Services
{
	using System.Collections.Generic;
	using System.Xml.Linq;
	using System.Xml.Schema;
	using Telbebex.Framework.Core.Common;

	/// <summary>
	/// Formats export records by an XML format definition.
	/// </summary>
	public interface IXMLProviderService
	{
		IList<IDictionary<string, object>> FormatDictionaryValues(IList<IDictionary<string, object>> dictionaries);
	}

	/// <summary>
	/// Validates values against the restrictions of an XSD schema.
	/// </summary>
	public interface IXSDProviderService
	{
		IEnumerable<ValidationResult> Validate(string propertyName, string valueToBeValidated);

		void SetSchema(XmlSchema schema);
	}

	/// <summary>
	/// Builds export file contents and writes them.
	/// </summary>
	public interface IFileService
	{
		void Add(string value);

		bool? Append(string fileName, string value, EncodingTypes encodingType = EncodingTypes.OEM866, char fileEndSymbol = '\0');

		bool? Append(string filePath, string fileName, string value, EncodingTypes encodingType = EncodingTypes.OEM866, char fileEndSymbol = '\0');

		string CreateFileContent<TProvider>(IList<IDictionary<string, object>> dictionaries);

		bool? Save(string fileName, XElement xmlElement);

		bool? Save(string fileName, string fileText, EncodingTypes encodingType = EncodingTypes.OEM866);

		bool? Save(string filePath, string fileName, string fileText, EncodingTypes encodingType = EncodingTypes.OEM866);
	}

	/// <summary>
	/// Creates a file content from formatted records.
	/// </summary>
	public interface IProviderService
	{
		string CreateFileContent(IList<IDictionary<string, object>> dictionaries);
	}

	/// <summary>
	/// The provider of XML files.
	/// </summary>
	public interface IXMLFileService : IProviderService
	{
	}

	/// <summary>
	/// The provider of text files.
	/// </summary>
	public interface ITextFileService : IProviderService
	{
	}
}

namespace Telbebex.Framework.Core.Interfaces.Visual
{
	using System.Windows;

	/// <summary>
	/// Shows the shell's dialog windows; the shell hands it in.
	/// </summary>
	public interface IDialogWindowManagerService
	{
		MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon);
	}
}

namespace Telbebex.Framework.Core.Interfaces.Helpers
{
	/// <summary>
	/// Marks a class whose members the obfuscator may rename.
	/// </summary>
	public interface IObfuscatable
	{
	}
}
