using System;

namespace MinoTia.DocumentManagement.ServiceAgent.Exceptions
{
    /// <summary>A service agent's refusal of an operation that its rules don't allow.</summary>
    public class ServiceAgentException : Exception
    {
        public ServiceAgentException(string message)
            : base(message)
        {
        }
    }
}
