namespace OpenPop.Mime.Header
{
	/// <summary>
	/// Enum for the different types of Content-Transfer-Encoding
	/// </summary>
	public enum ContentTransferEncoding
	{
		/// <summary>
		/// 7-bit content transfer encoding
		/// </summary>
		SevenBit,

		/// <summary>
		/// 8-bit content transfer encoding
		/// </summary>
		EightBit,

		/// <summary>
		/// Quoted printable content transfer encoding
		/// </summary>
		QuotedPrintable,

		/// <summary>
		/// Base64 content transfer encoding
		/// </summary>
		Base64,

		/// <summary>
		/// Binary content transfer encoding
		/// </summary>
		Binary
	}
}
