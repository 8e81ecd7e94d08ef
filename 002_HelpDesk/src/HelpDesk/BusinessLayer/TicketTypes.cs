using System;
using System.Collections.Generic;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// The main fields of a ticket (hdIssues), as Dapper maps them; IssueID is read as TicketID.
	/// </summary>
	public class TicketBasicInfo
	{
		public int TicketID { get; set; }
		public int InstanceID { get; set; }
		public int UserID { get; set; }
		public int CategoryID { get; set; }
		public int StatusID { get; set; }
		public string Subject { get; set; }
		public DateTime IssueDate { get; set; }
		public DateTime DueDate { get; set; }
		public DateTime LastUpdated { get; set; }
		public TicketPriority Priority { get; set; }
	}

	/// <summary>
	/// A row of hdStatus
	/// </summary>
	public class TicketStatus
	{
		public int StatusID { get; set; }
		public string Name { get; set; }
		public string ButtonCaption { get; set; }
	}

	/// <summary>
	/// The three built-in rows of hdStatus
	/// </summary>
	public enum TicketStatusHardCoded
	{
		New = 1, Inprocess = 2, Closed = 3
	}

	/// <summary>
	/// The three built-in rows of hdStatus
	/// </summary>
	public enum TicketStatusBaseType
	{
		New = 1, InProgress = 2, Closed = 3
	}

	/// <summary>
	/// A row of hdCategories, with its section's name and the number of tickets shown for it
	/// </summary>
	public class TicketCategory
	{
		public int CategoryID { get; set; }
		public string Name { get; set; }
		public int? SectionID { get; set; }
		public string Section { get; set; }
		public string NameWithSection { get; set; }
		public int SectionOrder { get; set; }
		public bool ForTechsOnly { get; set; }
		public int TicketCount { get; set; }
	}

	/// <summary>
	/// A row of hdSections
	/// </summary>
	public class TicketSection
	{
		public int SectionID { get; set; }
		public string Name { get; set; }
		public int TicketCount { get; set; }
	}

	/// <summary>
	/// A row of hdFiles
	/// </summary>
	public class FileAttachment
	{
		public int FileID { get; set; }
		public int IssueID { get; set; }
		public int UserID { get; set; }
		public int? CommentID { get; set; }
		public string FileName { get; set; }
		public byte[] FileData { get; set; }
		public string GoogleDriveUrl { get; set; }
		public DateTime CommentDate { get; set; }
	}

	/// <summary>
	/// A row of hdNews
	/// </summary>
	public class NewsItem
	{
		public int NewsID { get; set; }
		public DateTime NewsDate { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
	}

	/// <summary>
	/// A row of hdCustomFieldOptions
	/// </summary>
	public class CustomFieldOption
	{
		public int OptionID { get; set; }
		public int FieldID { get; set; }
		public string OptionValue { get; set; }
	}

	/// <summary>
	/// A custom field with its value for one ticket (see CustomFieldInfo for the field alone)
	/// </summary>
	public class CustomField
	{
		public int FieldID { get; set; }
		public string FieldName { get; set; }
		public CustomFieldType Type { get; set; }
		public object Value { get; set; }
	}
}

namespace HelpDesk.Models.DataModel
{
}
