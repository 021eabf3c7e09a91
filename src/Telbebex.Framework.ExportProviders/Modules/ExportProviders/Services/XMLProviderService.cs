/*
 * Turns records into fixed-layout export text, driven by an XML description that the constructor
 * receives and converts once into a dynamic object. FormatDictionaryValues walks each input record
 * and, for each configured Field element present in the record, builds prefix, value formatted by
 * FormatField, and suffix. FormatField reformats date and decimal text with a format string, then
 * pads, centres or cuts it to the configured length. An optional EndOfFile setting becomes one
 * extra trailing record. GetXMLAttributeValue reads a single top-level setting from the same
 * dynamic object.
 */
using Telbebex.Framework.Core.Common;
using Telbebex.Framework.Core.Helpers.ElasticObjectExtensions;
using Telbebex.Framework.Core.Interfaces.Helpers;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.ExportProviders.ViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Telbebex.Framework.Modules.ExportProviders.Services
{
    public class XMLProviderService : IXMLProviderService, IObfuscatable
    {
        #region Private members

        private XElement xmlElement;
        /// <summary>
        /// Dynamic view of the XML built in the constructor; both public methods read settings from
        /// it through Element(name), which yields null for an absent element.
        /// </summary>
        private dynamic exportObject;

        #endregion

        #region Public methods

        /// <summary>
        /// Marks this constructor as the one the Unity container uses to build the service.
        /// </summary>
        [Unity.InjectionConstructor]
        public XMLProviderService(XElement xmlElement)
        {
            this.xmlElement = xmlElement;
            exportObject = xmlElement.ToElastic();
        }

        public string GetXMLAttributeValue(string attributeName)
        {
            // Returns an empty string instead of failing when there is no parsed object, when the
            // name is empty, or when no element of that name exists.
            if (exportObject == null || attributeName == string.Empty || exportObject.Element(attributeName) == null)
            {
                return string.Empty;
            }

            return exportObject.Element(attributeName).InternalValue;
        }

        /// <summary>
        /// Formats field by given format
        /// </summary>
        public IList<IDictionary<string, object>> FormatDictionaryValues(IList<IDictionary<string, object>> dictionaries)
        {
            var dataFields = exportObject.Element("DataFields");
            string endOfFileResult = string.Empty;

            if (exportObject.Element("EndOfFile") != null)
            {
                endOfFileResult = exportObject.Element("EndOfFile").InternalValue;
            }

            var newDictionaries = new List<IDictionary<string, object>>();

            // Produces one output dictionary per input dictionary, then at most one trailing
            // EndOfFile entry.
            foreach (var dict in dictionaries)
            {
                var newDict = new Dictionary<string, object>();

                // Field elements under DataFields decide which keys each output record keeps and
                // in what order; keys they do not list are dropped, and listed keys missing from a
                // record are skipped.
                foreach (var field in dataFields["Field"])
                {
                    string fieldName = field.Name.ToString();

                    if (dict.ContainsKey(fieldName))
                    {
                        string formattedField = string.Empty;

                        // A null value becomes empty text, which FormatField then replaces with
                        // the field's default value when one is set.
                        var fieldValue = dict[fieldName] == null ? string.Empty : dict[fieldName].ToString();
                        XMLFieldAttibutesModel fieldAttributes = new XMLFieldAttibutesModel(field);
                        // Prefix escapes are decoded before concatenation: the literal text \r\n
                        // becomes the platform newline, \a60 becomes "<" and \a62 becomes ">".
                        formattedField += fieldAttributes.Prefix.Replace(@"\r\n", Environment.NewLine).Replace(@"\a60", "<").Replace(@"\a62", ">");
                        formattedField += FormatField(
                            fieldValue,
                            fieldAttributes.FieldType,
                            fieldAttributes.Aligment,
                            fieldAttributes.DecimalSeparator,
                            fieldAttributes.Length,
                            fieldAttributes.Format,
                            fieldAttributes.PadSymbol,
                            fieldAttributes.DefaultValue);
                        // The suffix decodes a different set: \r\n, \n, \t and \ff become newline,
                        // line feed, tab and form feed; the angle-bracket escapes are not decoded
                        // here.
                        formattedField += fieldAttributes.Suffix.Replace(@"\r\n", Environment.NewLine).Replace(@"\n", "\n").Replace(@"\t", "\t").Replace(@"\ff", "\f");

                        newDict.Add(fieldName, formattedField);
                    }
                }

                newDictionaries.Add(newDict);
            }

            // The end-of-file text is added only when non-empty, as its own dictionary with the
            // single key EndOfFile after all data records; \a26 here becomes the character 0x1A.
            if (endOfFileResult != string.Empty)
            {
                var endOfFileDictionary = new Dictionary<string, object>();
                endOfFileDictionary.Add("EndOfFile", endOfFileResult.Replace(@"\r\n", Environment.NewLine).Replace(@"\a60", "<").Replace(@"\a62", ">").Replace(@"\a26", "\x1A"));
                newDictionaries.Add(endOfFileDictionary);
            }

            return newDictionaries;
        }

        /// <summary>
        /// Formats a single field value
        /// </summary>
        /// <param name="field"></param>
        /// <param name="fieldType">Database field type DateTime, Decimal, Int, Bool, String</param>
        /// <param name="aligment">Field aligment Right, Left, Center, FixedLength</param>
        /// <param name="separator">Field number separator Comma, CommaWithout, Dot, DotWithout</param>
        /// <param name="length">Field size</param>
        /// <param name="format">Date or number format string</param>
        /// <param name="padSymbol">Symbol that fills the empty places in the field</param>
        /// <param name="defaultValue">Default value, when nothing is entered in field</param>
        public string FormatField(string field, string fieldType, AligmentType aligment, DecimalSeparator separator, int length, string format, char padSymbol, string defaultValue)
        {
            // Null or empty input takes the default value before any parsing, so a default is
            // formatted and padded like real data.
            if (field == null || field == string.Empty)
            {
                if (defaultValue != null)
                {
                    field = defaultValue;
                }
            }

            // Only datetime and decimal values are reformatted; int, bool, string and any other
            // type name keep the text unchanged, as does text that fails to parse.
            switch (fieldType.ToLowerInvariant())
            {
                case "datetime":
                    DateTime date;
                    if (DateTime.TryParse(field, out date))
                    {
                        // Parsing uses the current culture, while the output pattern is applied
                        // with the invariant culture.
                        field = date.ToString(format, CultureInfo.InvariantCulture);
                    }
                    break;
                case "decimal":
                    decimal number;
                    if (decimal.TryParse(field, out number))
                    {
                        switch (separator)
                        {
                            case DecimalSeparator.Comma:
                                field = string.Format("{0:" + format + "}", number);
                                break;
                            case DecimalSeparator.CommaWithout:
                                // Rounds to two places before swapping dot for comma;
                                // decimal.Round rounds midpoints to even, so 2.345 becomes 2.34
                                // and, where ToString prints a dot, "2,34".
                                var customTotal = decimal.Round(number, 2).ToString().Replace(".", ",");
                                field = string.Format("{0:" + format + "}", customTotal);
                                break;
                            case DecimalSeparator.Dot:
                                // Same rounding, then the dot is removed, so 2.345 gives "234"
                                // when ToString prints a dot.
                                var customTotalDot = decimal.Round(number, 2).ToString().Replace(".", "");
                                field = string.Format("{0:" + format + "}", customTotalDot);
                                break;
                            case DecimalSeparator.DotWithout:
                                field = string.Format("{0:" + format + "}", number);
                                break;
                            default:
                                field = string.Format("{0:" + format + "}", number);
                                break;
                        }
                    }
                    break;
                case "int":
                    break;
                case "bool":
                    break;
                case "string":
                    break;
            }

            string paddedStr = string.Empty;
            // For the padding cases length must not be negative, since PadLeft and PadRight throw
            // on a negative width; Substring then cuts values longer than length.
            switch (aligment)
            {
                case AligmentType.Right:
                    // Right pads after the text and Left pads before it, e.g. "ab" with length 4
                    // and '0' gives "ab00" for Right and "00ab" for Left.
                    paddedStr = field.PadRight(length, padSymbol).Substring(0, length);
                    break;
                case AligmentType.Left:
                    paddedStr = field.PadLeft(length, padSymbol).Substring(0, length);
                    break;
                case AligmentType.Center:
                    // Puts half the spare width before the text and the rest after: "ab" at length
                    // 7 pads left to width 4, giving "  ab", then right to "  ab   ", so an odd
                    // extra space goes last.
                    paddedStr = field.PadLeft(field.Length + (length - field.Length) / 2, padSymbol).PadRight(length, padSymbol).Substring(0, length);
                    break;
                case AligmentType.FixedLength:
                    // FixedLength never pads: length is clamped to the text's length and to zero,
                    // so the text is only cut, and the changed length also feeds the quote check
                    // below.
                    length = field.Length >= length ? length : field.Length;
                    length = length < 0 ? 0 : length;
                    paddedStr = field.Substring(0, length);
                    break;
            }

            // When a quoted value longer than the limit lost its closing quote, one quote is
            // appended, e.g. "\"abcdef\"" at length 5 under Right gives "\"abcd\"", one character
            // over length.
            if (field.Length > length && field.Substring(field.Length - 1, 1) == "\"" && field.Substring(0, 1) == "\"")
            {
                paddedStr += "\"";
            }

            return paddedStr;
        }
        #endregion
    }
}
