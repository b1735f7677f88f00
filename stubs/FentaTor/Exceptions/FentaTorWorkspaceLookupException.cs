// Stand-in for the FentaTor .NET SDK: thrown when a workspace id names no workspace.
using System;

namespace FentaTor.Exceptions
{
    public class FentaTorWorkspaceLookupException : Exception
    {
        public FentaTorWorkspaceLookupException(string message) : base(message)
        {
        }
    }
}
