namespace NorviNix.Csv
{
	/// <summary>
	/// Represents what the <see cref="CsvReader.ReadNextRecord"/> should do, if there is a missing field
	/// in the current record
	/// </summary>
	public enum MissingFieldAction
	{
		/// <summary>
		/// Will throw a MissingFieldCsvException
		/// </summary>
		ParseError,

		/// <summary>
		/// Replaces the missing field by an empty string.
		/// </summary>
		ReplaceByEmpty,

		/// <summary>
		/// Replaces the missing field by null.
		/// </summary>
		ReplaceByNull
	}

	/// <summary>
	/// Represents what the <see cref="CsvReader.ReadNextRecord"/> should do, if there is a 
	/// parsing error
	/// </summary>
	public enum ParseErrorAction
	{
		/// <summary>
		/// Will raise the ParseError event, which you have to handle
		/// </summary>
		RaiseEvent,

		/// <summary>
		/// Simply advances to the next line in the stream and tries to read the 
		/// record again
		/// </summary>
		AdvanceToNextLine,
        
		/// <summary>
		/// Will throw a <see cref="MalformedCsvException"/>
		/// </summary>
		ThrowException
	}
}
