namespace Telbebex.Framework.Translation
{
	using System.Resources;

	/// <summary>
	/// Gives the texts of the user interface by their keys.
	/// </summary>
	public static class Translator
	{
		private static readonly ResourceManager Texts = new ResourceManager("Telbebex.Framework.Translation.Texts", typeof(Translator).Assembly);

		/// <summary>
		/// Gets the text of the key, or the key itself when it has none.
		/// </summary>
		public static string GetString(string key)
		{
			return Texts.GetString(key) ?? key;
		}
	}
}
