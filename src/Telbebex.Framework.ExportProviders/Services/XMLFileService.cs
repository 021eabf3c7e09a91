namespace Telbebex.Framework.ExportProviders.Services
{
	using System.Collections.Generic;
	using Telbebex.Framework.Core.Common;
	using Telbebex.Framework.Core.Interfaces.Services;
	using Telbebex.Framework.ExportProviders.ViewModel;
	using Microsoft.Win32;

	/// <summary>
	/// Core export provider for generating xml files
	/// </summary>
	public class XMLFileService : IXMLFileService
	{
		/// <summary>
		/// Creates the file content from the values passed
		/// </summary>
		/// <param name="dictionaries">The dictionaries.</param>
		/// <returns>An empty string.</returns>
		public string CreateFileContent(IList<IDictionary<string, object>> dictionaries)
		{
			// The list is never read, so every call, a null list included, yields an empty string.
			return string.Empty;
		}
	}
}
