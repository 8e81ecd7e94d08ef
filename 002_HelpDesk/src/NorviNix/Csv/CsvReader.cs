using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorviNix.Csv
{
	/// <summary>
	/// Reads CSV records (RFC 4180) one by one: comma separated fields, fields in double quotes may hold commas,
	/// line breaks and doubled quotes (""), records end with CRLF, LF or CR. Empty lines are skipped; spaces around
	/// unquoted fields are trimmed. With hasHeaders the first record holds the column names and is not returned.
	/// </summary>
	public class CsvReader
	{
		private const char Delimiter = ',';
		private const char Quote = '"';

		private readonly TextReader _reader;
		private readonly bool _hasHeaders;
		private bool _headersRead;
		private string[] _headers;
		private string[] _fields;

		public CsvReader(TextReader reader, bool hasHeaders)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			_reader = reader;
			_hasHeaders = hasHeaders;
		}

		/// <summary>
		/// The field of the current record. A field that the record lacks is an error
		/// (<see cref="MissingFieldAction.ParseError"/>).
		/// </summary>
		public string this[int field]
		{
			get
			{
				if (_fields == null)
					throw new InvalidOperationException("No current record: call ReadNextRecord first.");
				if (field < 0 || field >= _fields.Length)
					throw new ArgumentOutOfRangeException("field", field, "The record has " + _fields.Length + " fields.");
				return _fields[field];
			}
		}

		/// <summary>
		/// Moves to the next record; false at the end of the data.
		/// </summary>
		public bool ReadNextRecord()
		{
			if (_hasHeaders && !_headersRead)
			{
				_headersRead = true;
				_headers = ReadRecord();
				if (_headers == null)
				{
					_fields = null;
					return false;
				}
			}

			_fields = ReadRecord();
			return _fields != null;
		}

		/// <summary>
		/// Reads the next non-empty record, or null at the end of the data.
		/// </summary>
		private string[] ReadRecord()
		{
			while (true)
			{
				if (_reader.Peek() < 0)
					return null;

				var fields = new List<string>();
				var field = new StringBuilder();
				bool quoted = false;       // the field started with a quote
				bool inQuotes = false;     // between the opening and the closing quote
				bool endOfRecord = false;

				while (!endOfRecord)
				{
					int c = _reader.Read();
					if (c < 0)
					{
						endOfRecord = true;
						break;
					}

					if (inQuotes)
					{
						if (c == Quote)
						{
							if (_reader.Peek() == Quote)
							{
								_reader.Read();
								field.Append(Quote);
							}
							else
							{
								inQuotes = false;
							}
						}
						else
						{
							field.Append((char)c);
						}
						continue;
					}

					switch (c)
					{
						case Delimiter:
							fields.Add(EndField(field, quoted));
							field.Clear();
							quoted = false;
							break;
						case '\r':
							if (_reader.Peek() == '\n')
								_reader.Read();
							endOfRecord = true;
							break;
						case '\n':
							endOfRecord = true;
							break;
						case Quote:
							if (!quoted && field.ToString().Trim().Length == 0)
							{
								field.Clear();
								quoted = true;
								inQuotes = true;
							}
							else
							{
								field.Append((char)c); // a stray quote is kept as text
							}
							break;
						default:
							if (!(quoted && (c == ' ' || c == '\t'))) // spaces after the closing quote are dropped
								field.Append((char)c);
							break;
					}
				}

				if (fields.Count == 0 && !quoted && field.ToString().Trim().Length == 0)
					continue; // empty line

				fields.Add(EndField(field, quoted));
				return fields.ToArray();
			}
		}

		private static string EndField(StringBuilder field, bool quoted)
		{
			return quoted ? field.ToString() : field.ToString().Trim(' ', '\t');
		}
	}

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
