/*
 * Holds the baseline extension list, the upload-size editor, php.ini path validation, and the line
 * parsing and name normalization that the module methods share. Every public method resolves the
 * path first, edits the file as a list of lines, and writes the whole file back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// PHP extension management tools for the Windows host helper library.
    /// </summary>
    public static partial class PHPConfigurationTools
    {
        /// <summary>
        /// Names are in normalized form, the same form NormalizeModuleName produces.
        /// </summary>
        private static readonly string[] BestPracticeModules =
        {
            "bz2",
            "curl",
            "exif",
            "ftp",
            "fileinfo",
            "gd",
            "gettext",
            "intl",
            "mbstring",
            "openssl",
            "pdo_mysql",
            "pdo_pgsql",
            "pdo_sqlite",
            "soap",
            "sockets",
            "sodium",
            "sqlite3",
            "tidy",
            "xsl",
            "zip",
        };

        /// <summary>
        /// Applies the recommended baseline extension set.
        /// </summary>
        /// <param name="phpIniPath">Path to the target php.ini file.</param>
        public static void ApplyBestPracticeModules(string phpIniPath)
        {
            SetModulesEnabled(phpIniPath, BestPracticeModules, true);
        }

        /// <summary>
        /// Sets the PHP upload limit in megabytes.
        /// </summary>
        /// <param name="phpIniPath">Path to the target php.ini file.</param>
        /// <param name="uploadSizeInMegabytes">The maximum upload size in megabytes.</param>
        public static void SetUploadMaxFileSize(string phpIniPath, int uploadSizeInMegabytes)
        {
            if (uploadSizeInMegabytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(uploadSizeInMegabytes), "Upload size must be greater than zero.");
            }

            string resolvedPhpIniPath = ResolvePhpIniPath(phpIniPath);
            List<string> lines = File.ReadAllLines(resolvedPhpIniPath).ToList();
            // Invariant formatting keeps the digits culture-neutral: 64 becomes
            // "upload_max_filesize = 64M".
            string newDirective = string.Format(CultureInfo.InvariantCulture, "upload_max_filesize = {0}M", uploadSizeInMegabytes);

            // Matches both active and commented directives, so a commented template line is reused
            // in place. Only the first match is replaced; any later occurrences stay as they are.
            Regex uploadSizeRegex = new Regex(
                @"^\s*;?\s*upload_max_filesize\s*=",
                RegexOptions.IgnoreCase);

            for (int index = 0; index < lines.Count; index++)
            {
                if (uploadSizeRegex.IsMatch(lines[index]))
                {
                    lines[index] = newDirective;
                    File.WriteAllLines(resolvedPhpIniPath, lines);
                    return;
                }
            }

            // With no existing directive, a blank separator line and the new directive are
            // appended at the end of the file.
            lines.Add(string.Empty);
            lines.Add(newDirective);
            File.WriteAllLines(resolvedPhpIniPath, lines);
        }

        /// <summary>
        /// Resolves and validates the full path of a php.ini file.
        /// </summary>
        /// <param name="phpIniPath">Path to the target php.ini file.</param>
        /// <returns>The full path to the existing php.ini file.</returns>
        public static string ResolvePhpIniPath(string phpIniPath)
        {
            if (string.IsNullOrWhiteSpace(phpIniPath))
            {
                throw new ArgumentException("A php.ini path is required.", nameof(phpIniPath));
            }

            // Relative paths resolve against the process's current directory after surrounding
            // whitespace is trimmed.
            string fullPath = Path.GetFullPath(phpIniPath.Trim());
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("The php.ini file could not be found.", fullPath);
            }

            return fullPath;
        }

        private static int FindModuleInsertionIndex(IReadOnlyList<string> lines)
        {
            // Scans backward and returns the slot after the last extension line, commented or not:
            // extension lines at indexes 10 and 40 give 41. With none, the line goes at the end.
            for (int index = lines.Count - 1; index >= 0; index--)
            {
                if (TryParseModuleLine(lines[index], out _, out _))
                {
                    return index + 1;
                }
            }

            return lines.Count;
        }

        private static string BuildModuleLine(string moduleName, bool enabled)
        {
            return enabled ? "extension=" + moduleName : ";extension=" + moduleName;
        }

        private static bool TryParseModuleLine(string line, out string moduleName, out bool enabled)
        {
            moduleName = string.Empty;
            enabled = false;

            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string trimmedLine = line.Trim();
            // Only one leading ';' is removed, so ";;extension=gd" is not treated as an extension
            // line.
            bool commented = trimmedLine.StartsWith(";", StringComparison.Ordinal);
            if (commented)
            {
                trimmedLine = trimmedLine.Substring(1).TrimStart();
            }

            // "extension" must be followed directly by '=', so "extension = gd" is not recognized.
            if (!trimmedLine.StartsWith("extension=", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string value = trimmedLine.Substring("extension=".Length).Trim();
            if (value.Length == 0)
            {
                return false;
            }

            // Text after the first ';' is an inline comment: "; extension=php_curl.dll ; note"
            // yields "curl", disabled.
            int commentIndex = value.IndexOf(';');
            if (commentIndex >= 0)
            {
                value = value.Substring(0, commentIndex).Trim();
            }

            moduleName = NormalizeModuleName(value);
            enabled = !commented;
            return moduleName.Length > 0;
        }

        private static string NormalizeModuleName(string moduleName)
        {
            // Strips quotes, keeps the last path segment after mapping backslashes to slashes,
            // drops a "php_" prefix, then drops a ".dll" or ".so" suffix.
            // "C:\php\ext\php_pdo_mysql.dll" becomes "pdo_mysql".
            string normalized = moduleName.Trim().Trim('"', '\'');
            normalized = normalized.Replace('\\', '/');
            int slashIndex = normalized.LastIndexOf('/');
            if (slashIndex >= 0)
            {
                normalized = normalized.Substring(slashIndex + 1);
            }

            if (normalized.StartsWith("php_", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("php_".Length);
            }

            if (normalized.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                normalized.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
            {
                normalized = Path.GetFileNameWithoutExtension(normalized);
            }

            return normalized.Trim();
        }
    }
}
