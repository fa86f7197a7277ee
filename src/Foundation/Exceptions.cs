using System;

namespace NORSAREL.Foundation
{
    /// <summary>
    /// An error that carries one of the event codes as its ErrorCode.
    /// </summary>
    public class BrilatroException : Exception
    {
        public BrilatroException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    /// <summary>
    /// An application error; its ErrorCode is logged in place of the caller's event code.
    /// </summary>
    public class BrilatroApplicationException : BrilatroException
    {
        public BrilatroApplicationException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }
}

namespace NORSAREL.Foundation.Model
{
    /// <summary>
    /// The environment names that HostingEnvironment compares with, ignoring case.
    /// </summary>
    public static class Environment
    {
        public const string Local = "Local";
        public const string Development = "Development";
        public const string Test = "Test";
        public const string Staging = "Staging";
        public const string Production = "Production";
    }
}

namespace NORSAREL.Foundation.Data
{
    public class DataOptions
    {
        public string ConnectionString { get; set; }
    }
}
