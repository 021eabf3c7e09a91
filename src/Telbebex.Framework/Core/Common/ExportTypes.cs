namespace Telbebex.Framework.Core.Common
{
	/// <summary>
	/// The encodings that export files are written in.
	/// </summary>
	public enum EncodingTypes
	{
		OEM866,
		Mik
	}

	/// <summary>
	/// The alignment of an exported field.
	/// </summary>
	public enum AligmentType
	{
		NoAligment,
		Right,
		Left,
		Center,
		FixedLength
	}

	/// <summary>
	/// The decimal separator of an exported number.
	/// </summary>
	public enum DecimalSeparator
	{
		NA,
		Point,
		Comma,
		WithoutSeparator,
		CommaWithout,
		Dot,
		DotWithout
	}

	/// <summary>
	/// The severity of a validation result.
	/// </summary>
	public enum ErrorLevel
	{
		Info,
		Warning,
		Error
	}

	/// <summary>
	/// One finding of a validation.
	/// </summary>
	public class ValidationResult
	{
		public ValidationResult(ErrorLevel errorLevel, string message)
		{
			this.ErrorLevel = errorLevel;
			this.Message = message;
		}

		public ErrorLevel ErrorLevel { get; private set; }

		public string Message { get; private set; }
	}
}
