using System;
using System.IO;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Resolves the plugin's bundled HTML help page independently of the CAD runtime.
    /// The help page is expected one directory above the loaded assembly, under
    /// <c>Resources\help.html</c>.
    /// </summary>
    public static class HelpLocator
    {
        public const string HelpFileName = "help.html";

        /// <summary>HTML anchor that points at the user-facing command help.</summary>
        public const string DrawSlopeFragment = "GR_DRAWSLOPE";

        /// <summary>
        /// Returns the fully expanded help file path for the deployment layout.
        /// </summary>
        /// <param name="assemblyDirectory">Directory containing the loaded plugin assembly.</param>
        /// <exception cref="ArgumentException"><paramref name="assemblyDirectory"/> is null, empty, or whitespace.</exception>
        public static string GetExpectedHelpPath(string assemblyDirectory)
        {
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                // The check runs before trimming, so a whitespace-only directory fails here rather
                // than resolving relative to the working directory.
                throw new ArgumentException("Assembly directory is required.", nameof(assemblyDirectory));
            }

            // Trailing separators are removed before ".." is appended; GetFullPath then resolves
            // the ".." so the result is a canonical absolute path.
            var trimmed = assemblyDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = Path.Combine(trimmed, "..");
            return Path.GetFullPath(Path.Combine(parent, "Resources", HelpFileName));
        }

        /// <summary>
        /// Wraps <paramref name="helpFilePath"/> in a <see cref="Uri"/>, appending
        /// <paramref name="fragment"/> as an anchor when present.
        /// </summary>
        public static Uri BuildHelpUri(string helpFilePath, string? fragment = null)
        {
            if (string.IsNullOrWhiteSpace(helpFilePath))
            {
                throw new ArgumentException("Help file path is required.", nameof(helpFilePath));
            }

            // The single-argument Uri constructor needs an absolute path; a relative string throws
            // UriFormatException.
            var baseUri = new Uri(helpFilePath);
            if (string.IsNullOrEmpty(fragment))
            {
                return baseUri;
            }

            // AbsoluteUri is percent-encoded, and the fragment is appended raw after the '#'.
            return new Uri(baseUri.AbsoluteUri + "#" + fragment, UriKind.Absolute);
        }

        /// <summary>
        /// Returns true when the expected help file exists. The <paramref name="fileExists"/>
        /// delegate is injectable to keep the engine unit-testable without a real disk.
        /// </summary>
        public static bool TryGetHelpUri(string assemblyDirectory, Func<string, bool> fileExists, string? fragment, out Uri? helpUri)
        {
            if (fileExists is null)
            {
                throw new ArgumentNullException(nameof(fileExists));
            }

            helpUri = null;
            // Here a blank directory returns false instead of throwing, unlike
            // GetExpectedHelpPath.
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return false;
            }

            var expected = GetExpectedHelpPath(assemblyDirectory);
            // The existence check uses the same expanded path that becomes the URI.
            if (!fileExists(expected))
            {
                return false;
            }

            helpUri = BuildHelpUri(expected, fragment);
            return true;
        }
    }
}
