/*
 * Validates string values for named properties against the simple-type restrictions of an XSD
 * schema. SetSchema compiles the schema and keeps it. The first Validate call then walks the
 * schema's global elements, going down through complex-type sequences, choices and union member
 * types, and files every simple-type restriction under the name of the element that declares it.
 * Validate tries each restriction for a property in turn and hands it to the integer, string or
 * decimal checker by base type. The checkers append localized errors to a list held in a field
 * that is replaced at the start of every Validate call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using Telbebex.Framework.Core.Common;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.Translation;

namespace Telbebex.Framework.ExportProviders.Services
{
	/// <summary>
	/// The XSD Validation service
	/// </summary>
	/// <seealso cref="Telbebex.Framework.Core.Interfaces.Services.IXSDProviderService" />
	public class XSDProviderService : IXSDProviderService
	{
		/// <summary>
		/// The schema
		/// </summary>
		private XmlSchema schema;

		/// <summary>
		/// The validation result
		/// </summary>
		private List<ValidationResult> validationResults;

		/// <summary>
		/// The restrictions
		/// </summary>
		private Dictionary<string, List<XmlSchemaSimpleTypeRestriction>> restrictions;

		/// <summary>
		/// Gets the restrictions.
		/// </summary>
		/// <value>
		/// The restrictions.
		/// </value>
		private Dictionary<string, List<XmlSchemaSimpleTypeRestriction>> Restrictions
		{
			get
			{
				// Built on first access from the schema stored by SetSchema and reused by every
				// later call. Reading it before a schema is set fails on the null schema field.
				if (this.restrictions == null)
				{
					this.InitRestrictions();
				}

				return this.restrictions;
			}
		}

		/// <summary>
		/// Validates the specified parameter.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="valueToBeValidated">The value to be validated.</param>
		/// <returns>Validation result</returns>
		public IEnumerable<ValidationResult> Validate(string propertyName, string valueToBeValidated)
		{
			// Starts a fresh list on each call so errors from an earlier property do not carry
			// over. The checkers below add to this same field.
			this.validationResults = new List<ValidationResult>();
			if (valueToBeValidated == null)
			{
				// A null value gets a single error and skips all facet checks. The format
				// arguments are the translated label for the property, this service and the raw
				// property name, the pattern every message in this class follows.
				this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strValueCannotBeEvaluated"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
				return this.validationResults;
			}

			// The indexer throws KeyNotFoundException for a name with no restriction in the
			// schema. A property can have several restrictions, one per union member or per
			// element with that name, and they are tried as alternatives.
			foreach (var restriction in this.Restrictions[propertyName])
			{
				// A restriction without facets is skipped and adds nothing. If every restriction
				// is skipped, the returned list is empty, which means valid.
				if (restriction.Facets.Count != 0)
				{
					// Matches on the base type's local name, ignoring case. A base such as
					// positiveInteger or token matches none of the three names and reaches the
					// NotImplementedException branch.
					if (restriction.BaseTypeName.Name.ToLower().Equals("integer"))
					{
						bool result = this.ValidateInteger(propertyName, valueToBeValidated, restriction);
						if (result)
						{
							// The first alternative that passes wins: errors from earlier failing
							// alternatives are discarded and the loop stops. Example: a union of
							// an integer 1..10 and a string enumeration of "N/A". The value "N/A"
							// fails the integer parse and adds one error, then passes the
							// enumeration, so the list is cleared and returned empty.
							this.validationResults.Clear();
							break;
						}
						else
						{
							continue;
						}
					}
					else if (restriction.BaseTypeName.Name.ToLower().Equals("string"))
					{
						bool result = this.ValidateString(propertyName, valueToBeValidated, restriction);
						if (result)
						{
							this.validationResults.Clear();
							break;
						}
						else
						{
							continue;
						}
					}
					else if (restriction.BaseTypeName.Name.ToLower().Equals("decimal"))
					{
						bool result = this.ValidateDecimal(propertyName, valueToBeValidated, restriction);
						if (result)
						{
							this.validationResults.Clear();
							break;
						}
						else
						{
							continue;
						}
					}
					else
					{
						throw new NotImplementedException();
					}
				}
			}

			// Empty means valid; otherwise the list holds the errors of every alternative that was
			// tried.
			return this.validationResults;
		}

		/// <summary>
		/// Sets the XSD schema.
		/// </summary>
		/// <param name="schema">The schema.</param>
		public void SetSchema(XmlSchema schema)
		{
			// Compiling through a schema set fills in post-compilation data such as
			// ElementSchemaType and union BaseMemberTypes, which the restriction walk depends on.
			XmlSchemaSet schemaSet = new XmlSchemaSet();
			schemaSet.Add(schema);
			schemaSet.Compile();

			// Only the first schema of the compiled set is kept and walked.
			this.schema = schemaSet.Schemas().Cast<XmlSchema>().First();
		}

		/// <summary>
		/// Validates the integer .
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="valueToBeValidated">The value to be validated.</param>
		/// <param name="restriction">The restriction.</param>
		/// <returns>Validation result</returns>
		private bool ValidateInteger(string propertyName, string valueToBeValidated, XmlSchemaSimpleTypeRestriction restriction)
		{
			var result = true;
			int validated = 0;

			// the value is not an integer
			if (!int.TryParse(valueToBeValidated, out validated))
			{
				// A value that is not an integer fails at once, including one beyond the int range
				// such as "3000000000". The range and enumeration checks are then not run.
				this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strValueCannotBeEvaluated"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
				return false;
			}

			var minInclusiveFacets = restriction.Facets.OfType<XmlSchemaMinInclusiveFacet>();
			if (minInclusiveFacets.Any())
			{
				foreach (var minInclusiveFacet in minInclusiveFacets)
				{
					int minInclusive = 0;
					// A facet value that does not parse as int is ignored rather than reported.
					// Both bounds are inclusive: with minInclusive 1 and maxInclusive 10, the
					// values 1 and 10 pass while 0 and 11 fail.
					if (int.TryParse(minInclusiveFacet.Value, out minInclusive) && validated < minInclusive)
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheValueIsLowerThanTheMinValue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}

			var maxInclusiveFacets = restriction.Facets.OfType<XmlSchemaMaxInclusiveFacet>();
			if (maxInclusiveFacets.Any())
			{
				foreach (var maxInclusiveFacet in maxInclusiveFacets)
				{
					int maxInclusive = 0;
					if (int.TryParse(maxInclusiveFacet.Value, out maxInclusive) && maxInclusive < validated)
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheValueIsGreaterThanTheMaxValue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}

			// ValidateEnum is evaluated first, so its error is recorded even when a range check
			// has already failed.
			return this.ValidateEnum(propertyName, valueToBeValidated, restriction) && result;
		}

		/// <summary>
		/// Validates the string.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="valueToBeValidated">The value to be validated.</param>
		/// <param name="restriction">The restriction.</param>
		/// <returns>Validation result</returns>
		private bool ValidateString(string propertyName, string valueToBeValidated, XmlSchemaSimpleTypeRestriction restriction)
		{
			var result = true;

			// Minimal length
			var minLengthFacets = restriction.Facets.OfType<XmlSchemaMinLengthFacet>();
			if (minLengthFacets.Any())
			{
				foreach (var lengthFacet in minLengthFacets)
				{
					int minLength = 0;
					// Lengths count the string's UTF-16 chars. Each length facet that fails adds
					// its own error, so one value can collect several messages.
					if (int.TryParse(lengthFacet.Value, out minLength) && valueToBeValidated.Length < minLength)
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheStringLegthIsLessThanTheMinValue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}

			// Maximal length
			var maxLengthFacets = restriction.Facets.OfType<XmlSchemaMaxLengthFacet>();
			if (maxLengthFacets.Any())
			{
				foreach (var lengthFacet in maxLengthFacets)
				{
					int maxLength = 0;
					if (int.TryParse(lengthFacet.Value, out maxLength) && maxLength < valueToBeValidated.Length)
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheStringLegthIsGreaterThanTheMaxValue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}

			// Exact length
			var lengthFacets = restriction.Facets.OfType<XmlSchemaLengthFacet>();
			if (lengthFacets.Any())
			{
				foreach (var lengthFacet in lengthFacets)
				{
					int length = 0;
					if (int.TryParse(lengthFacet.Value, out length) && length != valueToBeValidated.Length)
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheStringLegthIsNotCorrect"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}
			
			var patternFacets = restriction.Facets.OfType<XmlSchemaPatternFacet>();
			if (patternFacets.Any())
			{
				foreach (var patternFacet in patternFacets)
				{
					// XSD patterns must match the whole value, so the facet is wrapped in
					// \A(?:...)\z. With pattern [0-9]{3}, "1234" fails here even though an
					// unanchored search would find "123". The pattern is run as a .NET regular
					// expression.
					if (!Regex.IsMatch(valueToBeValidated, @"\A(?:" + patternFacet.Value + @")\z"))
					{
						this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheStringDoesNotMatchThePatern"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
						result = false;
					}
				}
			}

			// As in the integer case, the enumeration check always runs, and the combined result
			// is false if any check failed.
			result = this.ValidateEnum(propertyName, valueToBeValidated, restriction) && result;
			return result;
		}

		/// <summary>
		/// Validates the enum.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="valueToBeValidated">The value to be validated.</param>
		/// <param name="restriction">The restriction.</param>
		/// <returns>Validation result</returns>
		private bool ValidateEnum(string propertyName, string valueToBeValidated, XmlSchemaSimpleTypeRestriction restriction)
		{
			// With no enumeration facets any value passes. Otherwise the value must equal one
			// facet by exact, case-sensitive comparison, and a mismatch adds one error rather than
			// one per facet.
			var facets = restriction.Facets.OfType<XmlSchemaEnumerationFacet>();
			if (facets.Any())
			{
				foreach (var enumerationFacet in facets)
				{
					if (enumerationFacet.Value == valueToBeValidated)
					{
						return true;
					}
				}

				this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheValueDoesNotMatchThePredifinedValues"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Validates the decimal.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="valueToBeValidated">The value to be validated.</param>
		/// <param name="restriction">The restriction.</param>
		/// <returns>Validation result</returns>
		private bool ValidateDecimal(string propertyName, string valueToBeValidated, XmlSchemaSimpleTypeRestriction restriction)
		{
			var result = true;
			// Only minExclusive and fractionDigits facets are checked for decimals, and no
			// enumeration check follows.
			var minExclusiveFacets = restriction.Facets.OfType<XmlSchemaMinExclusiveFacet>();
			if (minExclusiveFacets.Any())
			{
				decimal validated = default(decimal);
				if (decimal.TryParse(valueToBeValidated, out validated))
				{
					foreach (var minExclusiveFacet in minExclusiveFacets)
					{
						decimal minExclusive = default(decimal);
						// The bound is exclusive: with minExclusive 0, "0" fails and "0.01"
						// passes.
						if (decimal.TryParse(minExclusiveFacet.Value, out minExclusive) && validated <= minExclusive)
						{
							this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheDecimalValueIsLessThanMinWalue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
							result = false;
						}
					}
				}
				else
				{
					// An unparseable value is reported here only when a minExclusive facet exists.
					this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheValueMustHaveValue"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
					result = false;
				}
			}

			var facets = restriction.Facets.OfType<XmlSchemaFractionDigitsFacet>();
			if (facets.Any())
			{
				// Splitting on either separator accepts both "1.25" and "1,25". With
				// fractionDigits 2, "3.141" splits into "3" and "141", and 2 < 3 gives an error,
				// while "3.14" passes.
				string[] split = valueToBeValidated.Split('.', ',');
				// Three or more parts, as in "1.2.3", or a single part that is not a number,
				// produce the format error below. With two parts, only the digit count after the
				// separator is checked.
				if (split.Length == 2 || (split.Length == 1 && decimal.TryParse(valueToBeValidated, out _)))
				{
					foreach (var fraction in facets)
					{
						int fractionDigit = 0;
						if (int.TryParse(fraction.Value, out fractionDigit) && split.Length == 2 && fractionDigit < split[1].Length)
						{
							this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strTheFractionDigitIsNotCorrectFormat"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
							result = false;
						}
					}
				}
				else
				{
					this.validationResults.Add(new ValidationResult(ErrorLevel.Error, string.Format(Translator.GetString("strWrongDecimalFormat"), Translator.GetString($"strAbsence{propertyName}"), this, propertyName)));
					result = false;
				}
			}
			
			return result;
		}

		/// <summary>
		/// Initializes the restrictions.
		/// </summary>
		private void InitRestrictions()
		{
			// The field is assigned before the walk because AddRestriction goes through the
			// Restrictions property. A null field there would enter this method again.
			this.restrictions = new Dictionary<string, List<XmlSchemaSimpleTypeRestriction>>();

			// Only global elements are roots; nested elements are reached through their parents'
			// content particles.
			foreach (XmlSchemaElement elem in this.schema.Elements.Values)
			{
				this.AddRestrictionFromElement(elem);
			}
		}

		/// <summary>
		/// Adds the restrictions from element.
		/// </summary>
		/// <param name="elem">The elem.</param>
		private void AddRestrictionFromElement(XmlSchemaElement elem)
		{
			// Complex Type contains other elements
			if (elem.ElementSchemaType as XmlSchemaComplexType != null)
			{
				// ContentTypeParticle is the compiled content model of the complex type.
				// Attributes are not walked, so their restrictions never reach the map.
				var type = elem.ElementSchemaType as XmlSchemaComplexType;
				this.AddRestrictionFromComplexElement(type.ContentTypeParticle);
			}
			else if (elem.ElementSchemaType as XmlSchemaSimpleType != null)
			{
				var type = elem.ElementSchemaType as XmlSchemaSimpleType;
				// Restrictions are keyed by the element's local name, so same-named elements under
				// different parents share one list.
				this.AddRestrictionFromSimpleTypeOrUnion(elem.Name, type.Content);
			}
		}

		/// <summary>
		/// Adds the restriction from simple type or union.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="simpleTypeContent">Content of the simple type.</param>
		private void AddRestrictionFromSimpleTypeOrUnion(string propertyName, XmlSchemaSimpleTypeContent simpleTypeContent)
		{
			// Get the restrictions from Union
			if (simpleTypeContent as XmlSchemaSimpleTypeUnion != null)
			{
				// Each union member's restrictions go under the same property name, which is why
				// Validate treats them as alternatives. Nested unions recurse.
				foreach (var item in (simpleTypeContent as XmlSchemaSimpleTypeUnion).BaseMemberTypes)
				{
					this.AddRestrictionFromSimpleTypeOrUnion(propertyName, item.Content);
				}
			}
			else if (simpleTypeContent as XmlSchemaSimpleTypeRestriction != null)
			{
				this.AddRestriction(propertyName, (XmlSchemaSimpleTypeRestriction)simpleTypeContent);
			}
		}

		/// <summary>
		/// Adds the restriction.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="restriction">The restriction.</param>
		private void AddRestriction(string propertyName, XmlSchemaSimpleTypeRestriction restriction)
		{
			// A duplicate name appends to the existing list rather than replacing it. The list
			// keeps walk order, which is the order Validate tries the restrictions in.
			if (this.Restrictions.ContainsKey(propertyName))
			{
				this.Restrictions[propertyName].Add(restriction);
			}
			else
			{
				this.Restrictions.Add(propertyName, new List<XmlSchemaSimpleTypeRestriction> { restriction });
			}
		}

		/// <summary>
		/// Adds the restriction from complex element.
		/// </summary>
		/// <param name="xmlSchemaObject">The XML schema object.</param>
		private void AddRestrictionFromComplexElement(XmlSchemaObject xmlSchemaObject)
		{
			// Add recursion
			if (xmlSchemaObject as XmlSchemaElement != null)
			{
				// Element, choice and sequence are the only particle kinds followed; any other,
				// such as xs:all or a wildcard, contributes nothing.
				this.AddRestrictionFromElement(xmlSchemaObject as XmlSchemaElement);
			}

			if (xmlSchemaObject as XmlSchemaChoice != null)
			{
				this.AddRestrictionFromChoice(xmlSchemaObject as XmlSchemaChoice);
			}

			if (xmlSchemaObject as XmlSchemaSequence != null)
			{
				this.AddRestrictionFromSequence(xmlSchemaObject as XmlSchemaSequence);
			}
		}

		/// <summary>
		/// Adds the restriction from choice.
		/// </summary>
		/// <param name="xmlSchemaChoice">The XML schema choice.</param>
		private void AddRestrictionFromChoice(XmlSchemaChoice xmlSchemaChoice)
		{
			this.AddRestrictionFromItemsCollection(xmlSchemaChoice.Items);
		}

		/// <summary>
		/// Adds the restriction from sequence.
		/// </summary>
		/// <param name="xmlSchemaSequence">The XML schema sequence.</param>
		private void AddRestrictionFromSequence(XmlSchemaSequence xmlSchemaSequence)
		{
			this.AddRestrictionFromItemsCollection(xmlSchemaSequence.Items);
		}

		/// <summary>
		/// Adds the restriction from items collection.
		/// </summary>
		/// <param name="xmlSchemaObjectCollection">The XML schema object collection.</param>
		private void AddRestrictionFromItemsCollection(XmlSchemaObjectCollection xmlSchemaObjectCollection)
		{
			// Items of a sequence or choice can be elements or nested groups, so each item goes
			// back through the particle dispatcher.
			foreach (XmlSchemaObject item in xmlSchemaObjectCollection)
			{
				this.AddRestrictionFromComplexElement(item);
			}
		}
	}
}
