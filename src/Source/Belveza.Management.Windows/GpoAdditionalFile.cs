/*
 * Holds one extra file as a relative path plus raw bytes and rejects a blank path or null content.
 * The given array is stored by reference, not copied.
 */
using System;

namespace Belveza.Management.Windows
{
    internal sealed class GpoAdditionalFile
    {
        public GpoAdditionalFile(string relativePath, byte[] content)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("A relative path is required.", nameof(relativePath));
            }

            RelativePath = relativePath;
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public string RelativePath { get; }

        public byte[] Content { get; }
    }
}
