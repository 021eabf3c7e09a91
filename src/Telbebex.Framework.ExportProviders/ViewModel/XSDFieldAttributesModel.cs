using System;

namespace Telbebex.Framework.ExportProviders.ViewModel
{
	/// <summary>
	/// Provides the XSD field attributes model used by the view model.
	/// </summary>
	public class XSDFieldAttributesModel
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XSDFieldAttributesModel"/> class.
		/// </summary>
		public XSDFieldAttributesModel()
		{
			// Every limit starts at zero, so an unset limit and an explicit zero bound look the
			// same to code reading this model. Nothing here keeps MinLength at or below MaxLength.
			this.MinLength = 0;
			this.MaxLength = 0;
			this.Length = 0;
			// These bounds are ints, so fractional or out-of-range limits can't be held.
			this.MinInclusive = 0;
			this.MaxInclusive = 0;
			// Type starts empty rather than null, so string calls on it need no null check.
			this.Type = string.Empty;
		}

		/// <summary>
		/// Gets or sets the minimum value that is accepted.
		/// </summary>
		/// <value>
		/// The minimum value of the property that is accepted.
		/// </value>
		public int MinInclusive { get; set; }

		/// <summary>
		/// Gets or sets the maximum value that is accepted.
		/// </summary>
		/// <value>
		/// The maximum value of the property that is accepted.
		/// </value>
		public int MaxInclusive { get; set; }

		/// <summary>
		/// Gets or sets the length of the value of the property that is accepted.
		/// </summary>
		public int Length { get; set; }

		/// <summary>
		/// Gets or sets the maximum length of the property that is accepted.
		/// </summary>
		/// <value>
		/// The maximum length of the value of the property that is accepted.
		/// </value>
		public int MaxLength { get; set; }

		/// <summary>
		/// Gets or sets the minimum length of the property that is accepted.
		/// </summary>
		/// <value>
		/// The minimum length of the value of the property that is accepted.
		/// </value>
		public int MinLength { get; set; }

		/// <summary>
		/// Gets or sets the type of the property
		/// </summary>
		/// <value>
		/// The type of the property
		/// </value>
		public string Type { get; set; }
	}
}
