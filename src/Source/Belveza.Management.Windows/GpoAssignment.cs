/*
 * Pairs a GpoAssignmentTargetType with an identity string. A blank identity is rejected, and a
 * non-blank one is stored exactly as given, without trimming.
 */
using System;
using System.Security.Principal;

namespace Belveza.Management.Windows
{
    public sealed class GpoAssignment
    {
        public GpoAssignment(GpoAssignmentTargetType targetType, string identity)
        {
            if (string.IsNullOrWhiteSpace(identity))
            {
                throw new ArgumentException("An assignment identity is required.", nameof(identity));
            }

            TargetType = targetType;
            Identity = identity;
        }

        public GpoAssignmentTargetType TargetType { get; }

        public string Identity { get; }
    }
}
