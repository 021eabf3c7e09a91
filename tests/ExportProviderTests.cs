/*
 * Tests the export services that ExportProviderModuleBase registers in a Unity container. Field
 * definitions written as XML configure an IXMLProviderService, which formats record dictionaries.
 * IFileService then joins the formatted records into file text, and IXSDProviderService checks
 * single values against the schema in Data/schema.xsd. Each test gets a container that the
 * constructor has already initialized.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Telbebex.Framework.Core.Common;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.ExportProviders;
using Unity;
using Unity.Resolution;
using Xunit;

namespace Tests
{
    public class ExportProviderTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own container and
        /// registrations.
        /// </summary>
        private readonly IUnityContainer container = new UnityContainer();

        public ExportProviderTests()
        {
            // Must run before any Resolve call, because the services are only resolvable once it
            // has registered them.
            new ExportProviderModuleBase(container).Initialize();
        }

        private IXMLProviderService Provider(string fields, string endOfFile = "")
        {
            // Wraps the field definitions, and an optional trailer such as EndOfFile, in an Export
            // element. The override is matched by the name "xmlElement", so that name must equal
            // the provider's constructor parameter.
            var xml = XElement.Parse("<Export><DataFields>" + fields + "</DataFields>" + endOfFile + "</Export>");
            return container.Resolve<IXMLProviderService>(new ParameterOverride("xmlElement", xml));
        }

        private static IList<IDictionary<string, object>> Records(params object[] values)
        {
            // Each value becomes a one-entry record under key "F", the Field Name that Format
            // declares.
            return values.Select(v => (IDictionary<string, object>)new Dictionary<string, object> { { "F", v } }).ToList();
        }

        private string Format(string attributes, object value)
        {
            // Builds a provider with the single field "F" and formats one record. Single() then
            // requires exactly one record back.
            var records = Provider("<Field Name=\"F\" " + attributes + " />").FormatDictionaryValues(Records(value));
            return (string)records.Single()["F"];
        }

        private IXSDProviderService Validator()
        {
            var validator = container.Resolve<IXSDProviderService>();
            // The path is relative to the working directory. The reader is disposed once the
            // schema has been read and handed over.
            using (var reader = XmlReader.Create(Path.Combine("Data", "schema.xsd")))
            {
                validator.SetSchema(XmlSchema.Read(reader, null));
            }
            return validator;
        }

        [Fact]
        public void InitializeRegistersTheServices()
        {
            Assert.IsType<Telbebex.Framework.ExportProviders.Services.XSDProviderService>(container.Resolve<IXSDProviderService>());
            Assert.IsType<Telbebex.Framework.ExportProviders.Services.BaseFileService>(container.Resolve<IFileService>());
        }

        [Fact]
        public void RecordsAreFormattedAndJoinedIntoTheFileContent()
        {
            // Code is padded with dots and ends with "|". Sum is padded with zeros, formatted as
            // "0.00" and ends with a newline. EndOfFile adds a trailer after the last record.
            var provider = Provider(
                "<Field Name=\"Code\" FieldType=\"String\" Length=\"5\" Aligment=\"Right\" PadSymbol=\".\" Suffix=\"|\" />" +
                "<Field Name=\"Sum\" FieldType=\"Decimal\" Length=\"8\" Aligment=\"Left\" PadSymbol=\"0\" Format=\"0.00\" DecimalSeparator=\"Point\" Suffix=\"\\n\" />",
                "<EndOfFile>END\\a60\\a26</EndOfFile>");
            // "Other" has no field definition and does not appear in the output. Sum "3" is a
            // string, yet it is still formatted as a decimal.
            var records = new List<IDictionary<string, object>>
            {
                new Dictionary<string, object> { { "Code", "A1" }, { "Sum", 12.5m }, { "Other", "x" } },
                new Dictionary<string, object> { { "Code", "B2" }, { "Sum", "3" } },
            };

            var text = container.Resolve<IFileService>().CreateFileContent<ITextFileService>(provider.FormatDictionaryValues(records));

            // Traced: "A1" padded to 5 with dots gives "A1...", then "|". 12.5 formatted gives
            // "12.50", padded on the left to 8 gives "00012.50", then a newline. The trailer's
            // \a60 and \a26 show up as '<' and the 0x1A character.
            Assert.Equal("A1...|00012.50\nB2...|00003.00\nEND<\x1A", text);
            // The XML file service yields an empty string for the same records.
            Assert.Equal(string.Empty, container.Resolve<IFileService>().CreateFileContent<IXMLFileService>(records));
        }

        /// <summary>
        /// Right pads after the value, Left before it, and Center on both sides. FixedLength cuts
        /// long values but does not pad short ones. An empty value takes DefaultValue, and text
        /// that is not a number passes through a Decimal field unchanged.
        /// </summary>
        [Theory]
        [InlineData("Aligment=\"Right\" Length=\"5\" PadSymbol=\"_\"", "ab", "ab___")]
        [InlineData("Aligment=\"Left\" Length=\"5\"", "ab", "   ab")]
        [InlineData("Aligment=\"Center\" Length=\"6\" PadSymbol=\"*\"", "ab", "**ab**")]
        [InlineData("Aligment=\"FixedLength\" Length=\"4\"", "ab", "ab")]
        [InlineData("Aligment=\"FixedLength\" Length=\"4\"", "abcdef", "abcd")]
        [InlineData("Aligment=\"Right\" Length=\"4\"", "\"abcdef\"", "\"abc\"")]
        [InlineData("Aligment=\"Right\" Length=\"4\" DefaultValue=\"none\"", "", "none")]
        [InlineData("Aligment=\"Right\" Length=\"4\" Prefix=\"\\a60\" Suffix=\"\\t\\ff\"", "ab", "<ab  \t\f")]
        [InlineData("FieldType=\"DateTime\" Format=\"dd.MM.yyyy\" Aligment=\"FixedLength\" Length=\"10\"", "2025-12-31", "31.12.2025")]
        [InlineData("FieldType=\"Decimal\" Format=\"0.00\" DecimalSeparator=\"Comma\" Aligment=\"FixedLength\" Length=\"9\"", "1234.5", "1234.50")]
        [InlineData("FieldType=\"Decimal\" DecimalSeparator=\"CommaWithout\" Aligment=\"FixedLength\" Length=\"9\"", "1234.567", "1234,57")]
        [InlineData("FieldType=\"Decimal\" DecimalSeparator=\"Dot\" Aligment=\"FixedLength\" Length=\"9\"", "1234.567", "123457")]
        [InlineData("FieldType=\"Decimal\" Format=\"0.0\" DecimalSeparator=\"DotWithout\" Aligment=\"FixedLength\" Length=\"9\"", "1234.56", "1234.6")]
        [InlineData("FieldType=\"Decimal\" Format=\"0.0\" Aligment=\"FixedLength\" Length=\"9\"", "abc", "abc")]
        public void FieldsFollowTheirFormatDefinition(string attributes, string value, string expected)
        {
            Assert.Equal(expected, Format(attributes, value));
        }

        /// <summary>
        /// Each row gives the number of errors expected for one property and value. The property
        /// "Id" gives one error, and so does a null value. Kind "x" gives two.
        /// </summary>
        [Theory]
        [InlineData("Code", "AB12", 0)]
        [InlineData("Code", "A", 1)]
        [InlineData("Code", "ABCDEFG", 1)]
        [InlineData("Code", "ab12", 1)]
        [InlineData("Id", "123", 1)]
        [InlineData("Quantity", "5", 0)]
        [InlineData("Quantity", "0", 1)]
        [InlineData("Quantity", "101", 1)]
        [InlineData("Quantity", "x", 1)]
        [InlineData("Total", "12.50", 0)]
        [InlineData("Total", "12.5", 0)]
        [InlineData("Total", "12.345", 1)]
        [InlineData("Total", "-1.00", 1)]
        [InlineData("Total", "12", 0)]
        [InlineData("Currency", "EUR", 0)]
        [InlineData("Currency", "USD", 1)]
        [InlineData("Kind", "7", 0)]
        [InlineData("Kind", "N/A", 0)]
        [InlineData("Kind", "x", 2)]
        [InlineData("Currency", null, 1)]
        public void ValuesAreValidatedAgainstTheSchemaFacets(string property, string value, int errors)
        {
            var results = Validator().Validate(property, value).ToList();

            Assert.Equal(errors, results.Count);
            // Every result, whatever its count, must have the Error level.
            Assert.All(results, r => Assert.Equal(ErrorLevel.Error, r.ErrorLevel));
        }
    }
}
