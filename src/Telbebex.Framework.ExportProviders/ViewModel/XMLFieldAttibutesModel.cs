using System;
using Telbebex.Framework.Core.Common;

namespace Telbebex.Framework.ExportProviders.ViewModel
{
    /// <summary>
    /// Field attributes read from a dynamic formatter. Every attribute is taken as a string, and a
    /// missing one falls back as set in LoadValues.
    /// </summary>
    public class XMLFieldAttibutesModel
    {
        #region Private variables

        private string name;
        private string defaultValue;
        private int length;
        private AligmentType aligment;
        private string format;
        private string caption;
        private string delimiter;
        private string endOfLine;
        private string fieldType;
        private string prefix;
        private string suffix;
        private DecimalSeparator decimalSeparator;
        private char padSymbol;

        #endregion

        public XMLFieldAttibutesModel(dynamic formatter)
        {
            // InitValues must run first: LoadValues never sets name and keeps padSymbol unless the
            // attribute holds a single character. Caption is set by neither method and stays null.
            InitValues();
            LoadValues(formatter);
        }

        /// <summary>
        /// Initializes default values.
        /// </summary>
        private void InitValues()
        {
            name = string.Empty;
            defaultValue = string.Empty;
            length = 0;
            aligment = AligmentType.NoAligment;
            format = string.Empty;
            delimiter = string.Empty;
            endOfLine = string.Empty;
            prefix = string.Empty;
            suffix = string.Empty;
            // LoadValues overwrites this, and it maps a missing or unknown separator to NA. Point
            // therefore remains only when the attribute says "Point".
            decimalSeparator = DecimalSeparator.Point;
            padSymbol = ' ';
        }

        /// <summary>
        /// Loads values from dynamic object.
        /// </summary>
        /// <param name="formatter">The formatter.</param>
        private void LoadValues(dynamic formatter)
        {
            fieldType = CheckForNullAttribute(formatter.FieldType);
            format = CheckForNullAttribute(formatter.Format);
            delimiter = CheckForNullAttribute(formatter.Delimiter);
            endOfLine = CheckForNullAttribute(formatter.EndOfLine);
            prefix = CheckForNullAttribute(formatter.Prefix);
            suffix = CheckForNullAttribute(formatter.Suffix);
            // An empty value becomes 0 and "12" becomes 12; other non-numeric text makes
            // Convert.ToInt32 throw FormatException.
            length = Convert.ToInt32(CheckForNullAttribute(formatter.Length) == string.Empty
                       ? 0
                       : CheckForNullAttribute(formatter.Length));
            // Names match case-sensitively, so "point" or a missing attribute gives NA, not the
            // Point set in InitValues.
            switch ((string)CheckForNullAttribute(formatter.DecimalSeparator))
            {
                case "Point":
                    decimalSeparator = DecimalSeparator.Point;
                    break;
                case "Comma":
                    decimalSeparator = DecimalSeparator.Comma;
                    break;
                case "WithoutSeparator":
                    decimalSeparator = DecimalSeparator.WithoutSeparator;
                    break;
                case "CommaWithout":
                    decimalSeparator = DecimalSeparator.CommaWithout;
                    break;
                case "Dot":
                    decimalSeparator = DecimalSeparator.Dot;
                    break;
                case "DotWithout":
                    decimalSeparator = DecimalSeparator.DotWithout;
                    break;
                case "NA":
                    decimalSeparator = DecimalSeparator.NA;
                    break;
                default:
                    decimalSeparator = DecimalSeparator.NA;
                    break;
            }
            // Same rule here: unmatched or missing text gives NoAligment.
            switch ((string)CheckForNullAttribute(formatter.Aligment))
            {
                case "Right":
                    aligment = AligmentType.Right;
                    break;
                case "Left":
                    aligment = AligmentType.Left;
                    break;
                case "Center":
                    aligment = AligmentType.Center;
                    break;
                case "FixedLength":
                    aligment = AligmentType.FixedLength;
                    break;
                case "NoAligment":
                    aligment = AligmentType.NoAligment;
                    break;
                default:
                    aligment = AligmentType.NoAligment;
                    break;
            }
            defaultValue = CheckForNullAttribute(formatter.DefaultValue);
            char tryPadSymbol = ' ';
            // char.TryParse needs exactly one character, so "" or "ab" keeps the space and "0"
            // gives '0'.
            if (char.TryParse(CheckForNullAttribute(formatter.PadSymbol), out tryPadSymbol))
            {
                padSymbol = tryPadSymbol;
            }
        }

        #region Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>The default value.</value>
        public string DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        /// <summary>
        /// Gets or sets the prefix.
        /// </summary>
        /// <value>The prefix.</value>
        public string Prefix
        {
            get { return prefix; }
            set { prefix = value; }
        }

        /// <summary>
        /// Gets or sets the suffix.
        /// </summary>
        /// <value>The suffix.</value>
        public string Suffix
        {
            get { return suffix; }
            set { suffix = value; }
        }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>The length.</value>
        public int Length
        {
            get { return length; }
            set
            {
                if (length != value)
                {
                    length = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the aligment.
        /// </summary>
        /// <value>The aligment.</value>
        public AligmentType Aligment
        {
            get { return aligment; }
            set
            {
                if (aligment != value)
                {
                    aligment = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the format.
        /// </summary>
        /// <value>The format.</value>
        public string Format
        {
            get { return format; }
            set
            {
                if (format != value)
                {
                    format = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }

        /// <summary>
        /// Gets or sets the delimiter.
        /// </summary>
        /// <value>The delimiter.</value>
        public string Delimiter
        {
            get { return delimiter; }
            set { delimiter = value; }
        }

        /// <summary>
        /// Gets or sets the end of line symbol.
        /// </summary>
        /// <value>The end of line symbol.</value>
        public string EndOfLine
        {
            get { return endOfLine; }
            set { endOfLine = value; }
        }

        /// <summary>
        /// Gets or sets the type of the field.
        /// </summary>
        /// <value>The type of the field.</value>
        public string FieldType
        {
            get { return fieldType; }
            set { fieldType = value; }
        }

        /// <summary>
        /// Gets or sets the decimal separator.
        /// </summary>
        /// <value>The decimal separator.</value>
        public DecimalSeparator DecimalSeparator
        {
            get { return decimalSeparator; }
            set { decimalSeparator = value; }
        }

        /// <summary>
        /// Gets or sets the PadSymbol.
        /// </summary>
        /// <value>The PadSymbol.</value>
        public char PadSymbol
        {
            get { return padSymbol; }
            set { padSymbol = value; }
        }
        #endregion

        /// <summary>
        /// Checks if received object is dynamic object, because property if null is resolved as dynamic object type.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>string value of object</returns>
        private string CheckForNullAttribute(object attribute)
        {
            // An ElasticObject counts as an absent attribute and gives an empty string; anything
            // else gives its ToString(). Matching is by simple type name, so any type of that name
            // counts. A null argument throws NullReferenceException.
            if (attribute.GetType().Name != "ElasticObject")
            {
                return attribute.ToString();
            }
            return string.Empty;
        }
    }
}
