// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Exceptions
{
    /// <summary>The host refused an operation: the user it runs for lacks the permissions named.</summary>
    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message, IReadOnlyList<string> codes, IReadOnlyList<string> localNames)
            : base(message)
        {
            Codes = codes;
            LocalNames = localNames;
        }

        public IReadOnlyList<string> Codes { get; }

        public IReadOnlyList<string> LocalNames { get; }
    }
}
