/*
 * Exception type that carries only a message and adds no data of its own.
 */
using System;

namespace HelpDesk.BusinessLayer
{
    public class InstanceNotFoundException: Exception
    {
        public InstanceNotFoundException(string message) : base(message)
        {
        }
    }
}
