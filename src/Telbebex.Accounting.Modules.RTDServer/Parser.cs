/*
 * Answers real-time data requests by turning an array of parameters into a database query and
 * returning either one value or a delimited column string. ExecuteQuery takes the first element as
 * lowercase query text, where a leading "!" or "~" marks a column request. GenerateSQL puts the
 * remaining elements in place of each "@". BuildColumnData then formats the returned column behind
 * a type prefix from GetTypeIdentifier. Queries containing "select rownum" go to RowNumResult
 * instead, which reports row positions. Any exception becomes an empty string, or the full
 * exception text when DebugMode is on.
 */
using Telbebex.Accounting.Core.Common;
using Telbebex.Framework.Core.Interfaces.Helpers;
using Telbebex.Framework.RTDServer;
using System;
using System.Collections.Generic;

namespace Telbebex.Accounting.Modules.RTDServer
{
    internal class Parser : IParser, IObfuscatable
    {
        #region Constructors

        public Parser()
        {
            DebugMode = false;

            ProductIdentifiers identifiers = new ProductIdentifiers();
            // The database connection string is read from this configuration, so config has to be
            // built before database.
            config = new Configuration(identifiers.ConfigFilePath, identifiers.ConfigFileName);
            database = new Database(config.ApplicationConnectionString);
        }

        #endregion

        #region Properties

        public bool DebugMode { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null when parameters is null or empty; otherwise the first element is the query
        /// and the later elements fill its placeholders in order.
        /// </summary>
        public object ExecuteQuery(Array parameters)
        {
            object result = null;
            try
            {
                if (parameters != null && parameters.Length > 0)
                {
                    // Lowercasing comes before the prefix and rownum checks, so they match
                    // whatever the case; the parameter values keep their own case.
                    string query = parameters.GetValue(0).ToString().ToLower();

                    bool isColumn = IsColumn(query);
                    bool isFirstColumn = IsFirstColumn(query);

                    if (query.Contains(@"select rownum"))
                    {
                        result = RowNumResult(query);
                    }
                    else
                    {
                        query = ClearQuery(query);

                        List<string> values = TransformParameters(parameters);

                        query = GenerateSQL(query, values);

                        result = BuildColumnData(database.ExecuteColumn(query));
                    }

                    if (isColumn)
                    {

                        // A leading "!" on the query is carried over to a non-empty column result,
                        // e.g. "$i3|5" becomes "!$i3|5".
                        if (!string.IsNullOrEmpty(result.ToString()) & isFirstColumn)
                        {
                            result = "!" + result;
                        }

                    }
                    else
                    {
                        // For a request without a prefix, the column result is replaced by a
                        // single value from running the built query again.
                        result = database.ExecuteSingle(query);
                    }
                }
            }
            catch (Exception ex)
            {
                result = ErrorMessage(ex);
            }
            return result;
        }

        /// <summary>
        /// Keeps every element after the first as a string, in order; a one-element array gives an
        /// empty list.
        /// </summary>
        private List<string> TransformParameters(Array parameters)
        {
            List<string> values = new List<string>();
            if (parameters.Length > 1)
            {
                for (int i = 1; i < parameters.Length; i++)
                {
                    values.Add(parameters.GetValue(i).ToString());
                }
            }
            return values;
        }

        /// <summary>
        /// Replaces each bare "@" from left to right with the next value, recursing on the text
        /// after it, e.g. "a=@ and b=@" with ["5","7"] gives "a=5 and b=7"; once the values run
        /// out, any remaining "@" stays as written.
        /// </summary>
        private string GenerateSQL(string query, List<string> parameters)
        {
            string result = string.Empty;
            int index = 0;
            if (query.Contains(@"@") && parameters.Count > 0)
            {
                index = query.IndexOf(@"@");
                result += query.Substring(0, index) + parameters[0];
                result += GenerateSQL(query.Substring(index + 1), parameters.GetRange(1, parameters.Count - 1));
            }
            else
            {
                result += query;
            }
            return result;
        }

        /// <summary>
        /// Strips at most one "!" and then at most one "~", in that order.
        /// </summary>
        private string ClearQuery(string query)
        {
            string result = query;
            if (result.StartsWith(@"!"))
            {
                result = result.Substring(1);
            }
            if (result.StartsWith(@"~"))
            {
                result = result.Substring(1);
            }
            return result;
        }

        /// <summary>
        /// Gives the type prefix followed by the items joined with "|", e.g. ints 3 and 5 give
        /// "$i3|5"; an empty list gives an empty string.
        /// </summary>
        private string BuildColumnData(List<object> resultList)
        {
            string result = string.Empty;

            result = GetTypeIdentifier(resultList);

            foreach (object item in resultList)
            {
                result += item.ToString() + elementSeparator;
            }

            if (result.EndsWith(elementSeparator))
            {
                result = result.Substring(0, result.Length - 1);
            }

            return result;
        }

        private string RowNumResult(string query)
        {
            string result = string.Empty;
            int index = 0;
            // Drops any text before the first "select" and turns rownum into the constant 1, then
            // lists the positions 1..n instead of the values, e.g. three rows give "$i1|2|3" when
            // they come back as ints.
            query = query.Substring(query.IndexOf(@"select"));
            query = query.Replace(@"rownum", @"1");

            List<object> resultList = database.ExecuteColumn(query);
            result = GetTypeIdentifier(resultList);

            foreach (object item in resultList)
            {
                index++;
                result += index.ToString() + elementSeparator;
            }

            if (result.EndsWith(elementSeparator))
            {
                result = result.Substring(0, result.Length - 1);
            }

            return result;
        }

        /// <summary>
        /// Only the first element sets the prefix; an empty list or any type not tested here gives
        /// no prefix.
        /// </summary>
        private string GetTypeIdentifier(List<object> resultList)
        {
            string result = string.Empty;
            if (resultList != null && resultList.Count > 0)
            {
                object sample = resultList[0];
                if (sample.GetType() == typeof(string)) { result = @"$s"; }
                else if (sample.GetType() == typeof(bool)) { result = @"$b"; }
                else if (sample.GetType() == typeof(byte)) { result = @"$y"; }
                else if (sample.GetType() == typeof(int)) { result = @"$i"; }
                else if (sample.GetType() == typeof(double) || sample.GetType() == typeof(float) || sample.GetType() == typeof(decimal)) { result = @"$d"; }
                else if (sample.GetType() == typeof(DateTime)) { result = @"$t"; }
            }

            return result;
        }

        private bool IsColumn(string query)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(query))
            {
                if (query.StartsWith("!") || query.StartsWith("~"))
                {
                    result = true;
                }
            }

            return result;
        }

        private bool IsFirstColumn(string query)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(query) && query.StartsWith("!"))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Outside DebugMode, failures return an empty string, so no exception text reaches the
        /// caller.
        /// </summary>
        private string ErrorMessage(Exception ex)
        {
            string result = string.Empty;
            if (DebugMode)
            {
                result = ex.ToString();
            }

            return result;
        }

        #endregion

        #region Fields

        private const string elementSeparator = "|";

        private Configuration config;
        private Database database;

        #endregion
    }
}
