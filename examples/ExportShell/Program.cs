/*
 * Reads a semicolon-separated record file whose first non-empty line holds the column names,
 * formats the records through an XML-driven provider and writes the formatted text to standard
 * output. Every service comes from one Unity container, and the export provider module is
 * initialized before the first Resolve. When a schema path is given, each later Name=value
 * argument is checked against that schema and one result line is printed per argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.ExportProviders;
using Unity;
using Unity.Resolution;

namespace ExportShell
{
    // Does the shell's part: loads the module, formats the records by the format definition and validates values by the XSD.
    // ExportShell format.xml records.csv [schema.xsd Property=value ...]
    class Program
    {
        static int Main(string[] args)
        {
            // The format file and the record file are both required; with fewer arguments the
            // usage line goes to standard error and the exit code is 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("ExportShell format.xml records.csv [schema.xsd Property=value ...]");
                return 1;
            }

            IUnityContainer container = new UnityContainer();
            // This runs before any Resolve below, because those calls depend on what the container
            // holds afterwards.
            new ExportProviderModuleBase(container).Initialize();

            // The loaded format element reaches the provider's constructor through the parameter
            // named xmlElement.
            var provider = container.Resolve<IXMLProviderService>(new ParameterOverride("xmlElement", XElement.Load(args[0])));
            // Empty lines are dropped, so lines[0] is the header line; a file with no non-empty
            // line makes lines[0] throw.
            var lines = File.ReadAllLines(args[1]).Where(l => l.Length > 0).ToList();
            var names = lines[0].Split(';');
            // Each data line is split on ';' and zipped with the header names, and Zip stops at
            // the shorter list. Under the header "X;Y;Z", the line "a;b" gives {X:"a", Y:"b"}, and
            // surplus values are dropped. A repeated header name makes ToDictionary throw. All
            // values stay strings.
            IList<IDictionary<string, object>> records = lines.Skip(1)
                .Select(l => (IDictionary<string, object>)names.Zip(l.Split(';'), (n, v) => new { n, v }).ToDictionary(p => p.n, p => (object)p.v))
                .ToList();
            Console.Write(container.Resolve<IFileService>().CreateFileContent<ITextFileService>(provider.FormatDictionaryValues(records)));

            if (args.Length > 2)
            {
                var validator = container.Resolve<IXSDProviderService>();
                using (var reader = XmlReader.Create(args[2]))
                {
                    validator.SetSchema(XmlSchema.Read(reader, null));
                }

                // A split count of 2 keeps any later '=' in the value, so "Name=a=b" gives
                // ["Name", "a=b"]. An argument without '=' yields one element, and pair[1] then
                // throws.
                foreach (var pair in args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)))
                {
                    var results = validator.Validate(pair[0], pair[1]).ToList();
                    // Prints OK when validation returns nothing; otherwise it prints each result
                    // as its level and message, joined by "; ".
                    Console.WriteLine(pair[0] + "=" + pair[1] + ": " + (results.Any() ? string.Join("; ", results.Select(r => r.ErrorLevel + " " + r.Message)) : "OK"));
                }
            }

            return 0;
        }
    }
}
