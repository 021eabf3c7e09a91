/*
 * Exposes where the product configuration file lives: a fixed two-level folder under the user's
 * roaming application-data folder, plus a fixed file name.
 */
using System;
using System.IO;
using Telbebex.Accounting.Core.Interfaces;

namespace Telbebex.Accounting.Core.Interfaces
{
    public interface IProductIdentifiers
    {
        string ConfigFilePath { get; }

        string ConfigFileName { get; }
    }
}

namespace Telbebex.Accounting.Core.Common
{
    public class ProductIdentifiers : IProductIdentifiers
    {
        /// <summary>
        /// Recomputed on each read from the current user's application-data folder, so each Windows
        /// user gets a different path; joining it with ConfigFileName is left to callers.
        /// </summary>
        public string ConfigFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telbebex", "Delta Pro");

        public string ConfigFileName => "Delta Pro.config";
    }
}
