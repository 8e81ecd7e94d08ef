// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): no directory is reachable, so every credential check is refused.
using System;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1,
		ApplicationDirectory = 2
	}

	/// <summary>A directory to check credentials against. No directory is available here.</summary>
	public class PrincipalContext : IDisposable
	{
		public ContextType ContextType { get; private set; }

		public PrincipalContext(ContextType contextType)
		{
			ContextType = contextType;
		}

		/// <summary>Always false: there is no directory to confirm the credentials.</summary>
		public bool ValidateCredentials(string userName, string password)
		{
			return false;
		}

		public void Dispose()
		{
		}
	}
}
