/*
 * Minimal contract for a type that exposes a service Uri.
 */
using System;

namespace NORSAREL.Foundation.SF
{
    public interface IService
    {
        Uri ServiceUri { get; }
    }
}
