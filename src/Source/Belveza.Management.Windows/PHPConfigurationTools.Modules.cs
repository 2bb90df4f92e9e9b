/*
 * Reads and rewrites the extension lines of a php.ini file. GetModules parses every line with
 * TryParseModuleLine into a case-insensitive name-to-state map. SetModulesEnabled loads the file
 * once, edits or inserts lines for each requested module, and writes it back once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// Reads and switches PHP extensions in php.ini.
    /// </summary>
    public static partial class PHPConfigurationTools
    {
        /// <summary>
        /// Gets the built-in set of recommended PHP extensions.
        /// </summary>
        public static IReadOnlyCollection<string> RecommendedModules => new ReadOnlyCollection<string>(BestPracticeModules);

        /// <summary>
        /// Gets the current extension states from php.ini.
        /// </summary>
        public static IReadOnlyDictionary<string, bool> GetModules(string phpIniPath)
        {
            // When a module appears on several lines the last one wins, so ";extension=curl"
            // followed by "extension=curl" reports curl as enabled.
            string[] lines = File.ReadAllLines(ResolvePhpIniPath(phpIniPath));
            Dictionary<string, bool> modules = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (string line in lines)
            {
                if (TryParseModuleLine(line, out string moduleName, out bool enabled))
                {
                    modules[moduleName] = enabled;
                }
            }

            return new ReadOnlyDictionary<string, bool>(modules);
        }

        /// <summary>
        /// Determines whether the specified module is enabled in php.ini.
        /// </summary>
        public static bool IsModuleEnabled(string phpIniPath, string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                throw new ArgumentException("A module name is required.", nameof(moduleName));
            }

            // The name is normalized first, so "php_curl.dll" finds "curl"; a module with no line
            // at all reports false.
            return GetModules(phpIniPath).TryGetValue(NormalizeModuleName(moduleName), out bool enabled) && enabled;
        }

        /// <summary>
        /// Sets the enabled state of a module while preserving the rest of php.ini.
        /// </summary>
        public static void SetModuleEnabled(string phpIniPath, string moduleName, bool enabled)
        {
            SetModulesEnabled(phpIniPath, new[] { moduleName }, enabled);
        }

        /// <summary>
        /// Sets the enabled state for multiple modules in one write operation.
        /// </summary>
        public static void SetModulesEnabled(string phpIniPath, IEnumerable<string> moduleNames, bool enabled)
        {
            if (moduleNames == null)
            {
                throw new ArgumentNullException(nameof(moduleNames));
            }

            string resolvedPhpIniPath = ResolvePhpIniPath(phpIniPath);
            List<string> lines = File.ReadAllLines(resolvedPhpIniPath).ToList();

            // Blank or null names are dropped, and names that normalize to the same module
            // collapse to one. Each remaining module is matched against the current list, which
            // includes lines inserted for earlier modules.
            foreach (string moduleName in moduleNames
                .Where(moduleName => !string.IsNullOrWhiteSpace(moduleName))
                .Select(NormalizeModuleName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray())
            {
                List<int> matchingLineIndexes = new List<int>();

                for (int index = 0; index < lines.Count; index++)
                {
                    if (TryParseModuleLine(lines[index], out string existingModuleName, out _) &&
                        string.Equals(existingModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingLineIndexes.Add(index);
                    }
                }

                if (matchingLineIndexes.Count == 0)
                {
                    // A module with no line is inserted after the last extension line, so several
                    // new modules land together in request order.
                    int insertionIndex = FindModuleInsertionIndex(lines);
                    lines.Insert(insertionIndex, BuildModuleLine(moduleName, enabled));
                    continue;
                }

                foreach (int matchingLineIndex in matchingLineIndexes)
                {
                    // Every matching line is rewritten, enabled or commented, in the short form:
                    // "extension=php_gd.dll ; image" becomes "extension=gd", dropping any path,
                    // prefix, suffix and inline comment.
                    lines[matchingLineIndex] = BuildModuleLine(moduleName, enabled);
                }
            }

            File.WriteAllLines(resolvedPhpIniPath, lines);
        }
    }
}
