// Stand-in for OpenPop's Mime.Header.RfcMailAddress: only the members this program calls.
namespace OpenPop.Mime.Header
{
	/// <summary>One mailbox from an address header.</summary>
	public class RfcMailAddress
	{
		public string Address { get; private set; }

		/// <summary>The display name; empty when the header gives none.</summary>
		public string DisplayName { get; private set; }

		internal RfcMailAddress(string address, string displayName)
		{
			Address = address ?? "";
			DisplayName = displayName ?? "";
		}

		public override string ToString()
		{
			return DisplayName.Length == 0 ? Address : DisplayName + " <" + Address + ">";
		}
	}
}
