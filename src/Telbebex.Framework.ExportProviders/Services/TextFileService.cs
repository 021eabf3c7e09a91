namespace Telbebex.Framework.ExportProviders.Services
{
	using System.Collections.Generic;
	using Telbebex.Framework.Core.Common;
	using Telbebex.Framework.Core.Interfaces.Services;
	using Telbebex.Framework.ExportProviders.ViewModel;
	using Microsoft.Win32;

	/// <summary>
	/// Provides the text file service and its methods 
	/// </summary>
	public class TextFileService : ITextFileService
	{
		/// <summary>
		/// Creates the file content.
		/// </summary>
		/// <param name="dictionaries">The dictionaries.</param>
		/// <returns>The concatenated values.</returns>
		public string CreateFileContent(IList<IDictionary<string, object>> dictionaries)
		{
			// Returns an empty string when the list, or every dictionary in it, is empty.
			string result = string.Empty;
			foreach (var dict in dictionaries)
			{
				foreach (var item in dict.Values)
				{
					// Values are appended with no separator, in each dictionary's own enumeration
					// order; a null value throws a NullReferenceException here.
					result += item.ToString();
				}
			}
			return result;
		}
	}
}
