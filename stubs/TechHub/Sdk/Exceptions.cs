// Stand-in for the TechHub SDK's client registration exceptions.
using System;

namespace Torritix.TechHub.Sdk.Exceptions.Configuration
{
    public sealed class ClientAlreadyRegisteredException(string message) : Exception(message);
    public sealed class ClientNotRegisteredException(string message) : Exception(message);
}
