-- Creates the help desk tables and the rows a new installation starts with.
-- The setup form runs this in the help desk database (it puts "use <database>" and GO in front).
-- Instance 0 is the self-hosted instance.

CREATE TABLE hdSettings (
	InstanceID int NOT NULL PRIMARY KEY,
	Title nvarchar(255) NULL,
	Lang nvarchar(20) NULL,
	EmailNotificationsEnabled bit NOT NULL DEFAULT 0,
	FromAddress nvarchar(255) NULL,
	FromName nvarchar(255) NULL,
	ReplyToAddress nvarchar(255) NULL,
	SMTPServer nvarchar(255) NULL,
	SMTPPort int NOT NULL DEFAULT 25,
	SMTPAuthRequired bit NOT NULL DEFAULT 0,
	SMTPUserName nvarchar(255) NULL,
	SMTPPassword nvarchar(255) NULL,
	SMTPUseSSL bit NOT NULL DEFAULT 0,
	UseDefaultSmtp bit NOT NULL DEFAULT 0,
	AllowUserRegistration bit NOT NULL DEFAULT 0,
	MailCheckerEnabled bit NOT NULL DEFAULT 0,
	MailCheckerInterval int NOT NULL DEFAULT 600,
	MailCheckerNewIssuesCategoryID int NOT NULL DEFAULT 0,
	MailCheckerAllowUnregisteredUsers bit NOT NULL DEFAULT 0,
	SeeEveryonesIssues bit NOT NULL DEFAULT 0,
	RestrictIssueDeletion bit NOT NULL DEFAULT 0,
	RestrictIssueClosing bit NOT NULL DEFAULT 0,
	AllowGuestSubmission bit NOT NULL DEFAULT 0,
	AllowAnonymousKBAccess bit NOT NULL DEFAULT 0,
	MaxAttachSize int NOT NULL DEFAULT 2048,
	NewIssuesDefaultCategoryID int NOT NULL DEFAULT 0,
	EmailTemplate nvarchar(max) NULL,
	EmailSubjectTemplate nvarchar(255) NULL,
	LogoImage varbinary(max) NULL,
	HeaderBGColor nvarchar(6) NULL,
	MenuBarBGColor nvarchar(6) NULL,
	MenuBarTabColor nvarchar(6) NULL,
	MenuBarTextColor nvarchar(6) NULL,
	SendTechniciansEmailOnNewIssue bit NOT NULL DEFAULT 0,
	SendAdminEmailOnNewIssue bit NOT NULL DEFAULT 0,
	SendTechSMSOnNewIssue bit NOT NULL DEFAULT 0,
	NotifyAllTechsOnReply bit NOT NULL DEFAULT 0,
	DontAddCCToSubscribers bit NOT NULL DEFAULT 0,
	SameCompanyUserPermission bit NOT NULL DEFAULT 0,
	ServerTimeOffset int NOT NULL DEFAULT 0,
	HoursToEscalateAfter int NOT NULL DEFAULT 0,
	DaysToCloseAfter int NOT NULL DEFAULT 0,
	DisableWelcomeMessage bit NOT NULL DEFAULT 0,
	SendHtmlEmails bit NOT NULL DEFAULT 0,
	DisableKB bit NOT NULL DEFAULT 0,
	DisableCloseNotification bit NOT NULL DEFAULT 0,
	DisableCaptcha bit NOT NULL DEFAULT 0,
	DisableAssets bit NOT NULL DEFAULT 0,
	DontSendEscalationToSubmitter bit NOT NULL DEFAULT 0,
	UseFromNameForUserOriginatedMsgs bit NOT NULL DEFAULT 0,
	AutoLoginSharedSecret nvarchar(255) NULL,
	CRMRootUrl nvarchar(255) NULL,
	CRMBaseUrl nvarchar(255) NULL,
	CRMSharedKey nvarchar(255) NULL,
	NewIssueEmailSubject nvarchar(255) NULL,
	NewIssueEmailTemplate nvarchar(max) NULL,
	NewIssueConfirmationSubj nvarchar(255) NULL,
	NewIssueConfirmationBody nvarchar(max) NULL,
	WelcomeEmailSubj nvarchar(255) NULL,
	WelcomeEmailBody nvarchar(max) NULL
)
GO

CREATE TABLE Instances (
	InstanceID int NOT NULL PRIMARY KEY,
	Name nvarchar(100) NOT NULL,
	CustomDomain nvarchar(255) NULL,
	CreationDate datetime NOT NULL DEFAULT getdate(),
	ExpirationDate datetime NULL,
	IsTrial bit NOT NULL DEFAULT 1,
	CustomerID int NULL,
	AvangateSubscriptionID nvarchar(100) NULL
)
GO

CREATE TABLE hdUsers (
	UserID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	UserName nvarchar(255) NOT NULL,
	Email nvarchar(255) NULL DEFAULT '',
	Password nvarchar(255) NULL DEFAULT '',
	FirstName nvarchar(255) NULL,
	LastName nvarchar(255) NULL,
	Phone nvarchar(100) NULL,
	Location nvarchar(255) NULL,
	Department nvarchar(255) NULL,
	Notes nvarchar(max) NULL,
	Lang nvarchar(20) NULL DEFAULT '',
	CompanyID int NULL,
	IsAdministrator bit NOT NULL DEFAULT 0,
	IsManager bit NOT NULL DEFAULT 0,
	Disabled bit NOT NULL DEFAULT 0,
	SendEmail bit NOT NULL DEFAULT 1,
	TechTutorialShown bit NOT NULL DEFAULT 0,
	Signature nvarchar(max) NULL,
	Greeting nvarchar(max) NULL,
	PushToken nvarchar(255) NULL,
	LastSeen datetime NULL,
	IPAddress nvarchar(50) NULL,
	HostName nvarchar(255) NULL,
	UserAgent nvarchar(255) NULL
)
GO

CREATE TABLE UserAvatars (
	UserID int NOT NULL PRIMARY KEY,
	ImageData varbinary(max) NULL
)
GO

CREATE TABLE hdCompanies (
	CompanyID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL,
	CRMID int NULL,
	EmailDomain nvarchar(255) NULL,
	Notes nvarchar(max) NULL
)
GO

CREATE TABLE hdSections (
	SectionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL,
	OrderByNumber int NOT NULL DEFAULT 0
)
GO

CREATE TABLE hdCategories (
	CategoryID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL,
	SectionID int NULL,
	ForTechsOnly bit NOT NULL DEFAULT 0,
	OrderByNumber int NOT NULL DEFAULT 0,
	FromAddress nvarchar(255) NULL
)
GO

CREATE TABLE hdCategoryPermissions (
	UserID int NOT NULL,
	CategoryID int NOT NULL
)
GO

CREATE TABLE hdStatus (
	StatusID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(100) NOT NULL,
	ButtonCaption nvarchar(100) NULL
)
GO

CREATE TABLE hdIssues (
	IssueID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	UserID int NOT NULL,
	CategoryID int NOT NULL,
	Subject nvarchar(1000) NOT NULL DEFAULT '',
	Body nvarchar(max) NULL,
	Priority int NOT NULL DEFAULT 0,
	StatusID int NOT NULL DEFAULT 1,
	IssueDate datetime NOT NULL DEFAULT getdate(),
	LastUpdated datetime NOT NULL DEFAULT getdate(),
	AssignedToUserID int NULL,
	DueDate datetime NULL,
	StartDate datetime NULL,
	ResolvedDate datetime NULL,
	TimeSpentInSeconds int NOT NULL DEFAULT 0,
	UpdatedByUser bit NOT NULL DEFAULT 0,
	UpdatedByPerformer bit NOT NULL DEFAULT 0,
	UpdatedForTechView bit NOT NULL DEFAULT 0,
	PublishToKB bit NOT NULL DEFAULT 0,
	KBForTechsOnly bit NOT NULL DEFAULT 0,
	EscalationsDisabled bit NOT NULL DEFAULT 0,
	EscalationsCount int NOT NULL DEFAULT 0,
	LastEscalated datetime NULL
)
GO

CREATE TABLE hdComments (
	CommentID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	IssueID int NOT NULL,
	UserID int NULL,
	CommentDate datetime NOT NULL DEFAULT getdate(),
	Body nvarchar(max) NULL,
	ForTechsOnly bit NOT NULL DEFAULT 0,
	IsSystem bit NOT NULL DEFAULT 0,
	HiddenFromKB bit NOT NULL DEFAULT 0,
	Recipients nvarchar(max) NULL,
	EmailHeaders nvarchar(max) NULL
)
GO

CREATE TABLE hdFileAttachments (
	FileID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	IssueID int NOT NULL,
	UserID int NULL,
	CommentID int NOT NULL DEFAULT 0,
	FileName nvarchar(255) NOT NULL,
	FileData varbinary(max) NULL,
	GoogleDriveUrl nvarchar(1000) NULL
)
GO

CREATE TABLE hdIssueSubscribers (
	IssueID int NOT NULL,
	UserID int NOT NULL
)
GO

CREATE TABLE hdIssueViewHistory (
	UserID int NOT NULL,
	IssueID int NOT NULL,
	ViewDate datetime NOT NULL DEFAULT getdate()
)
GO

CREATE TABLE hdLinkedIssues (
	Issue1ID int NOT NULL,
	Issue2ID int NOT NULL
)
GO

CREATE TABLE hdMergedIssues (
	IssueID int NOT NULL,
	IssueMergedID int NOT NULL
)
GO

CREATE TABLE hdOnBehalfIssues (
	IssueID int NOT NULL PRIMARY KEY,
	SubmittedByUserID int NOT NULL
)
GO

CREATE TABLE hdIssueSchedule (
	IssueID int NOT NULL PRIMARY KEY,
	FreqType int NOT NULL DEFAULT 0,
	FirstRecurrenceDate datetime NOT NULL DEFAULT getdate(),
	PrevRepeatsCount int NOT NULL DEFAULT 0
)
GO

CREATE TABLE hdScheduledIssues (
	ScheduledIssueID int NOT NULL,
	OriginalIssueID int NOT NULL
)
GO

CREATE TABLE hdTags (
	TagID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(100) NOT NULL
)
GO

CREATE TABLE hdIssueTags (
	TagID int NOT NULL,
	IssueID int NOT NULL
)
GO

CREATE TABLE KBArticles (
	ArticleID int NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	CategoryID int NOT NULL,
	Subject nvarchar(1000) NOT NULL DEFAULT '',
	Body nvarchar(max) NULL,
	ForTechsOnly bit NOT NULL DEFAULT 0,
	OrderByNumber int NOT NULL DEFAULT 0
)
GO

CREATE TABLE KBArticleTags (
	TagID int NOT NULL,
	ArticleID int NOT NULL
)
GO

CREATE TABLE hdCustomFields (
	FieldID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Type int NOT NULL DEFAULT 1,
	FieldName nvarchar(255) NOT NULL,
	ForTechsOnly bit NOT NULL DEFAULT 0,
	Mandatory bit NOT NULL DEFAULT 0,
	ShowInGrid bit NOT NULL DEFAULT 0,
	OrderByNumber int NOT NULL DEFAULT 0
)
GO

CREATE TABLE hdCustomFieldOptions (
	OptionID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FieldID int NOT NULL,
	OptionValue nvarchar(255) NOT NULL
)
GO

CREATE TABLE hdCustomFieldValues (
	IssueID int NOT NULL,
	FieldID int NOT NULL,
	Value sql_variant NULL
)
GO

CREATE TABLE CustomFieldCategories (
	FieldID int NOT NULL,
	CategoryID int NOT NULL
)
GO

CREATE TABLE hdPOPServers (
	ServerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	HostName nvarchar(255) NOT NULL,
	Port int NOT NULL DEFAULT 110,
	POPLogin nvarchar(255) NULL,
	POPPassword nvarchar(255) NULL,
	UseSSL bit NOT NULL DEFAULT 0,
	NewTicketsCategoryID int NULL,
	IsImap bit NOT NULL DEFAULT 0
)
GO

CREATE TABLE hdNews (
	NewsID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	UserID int NULL,
	NewsDate datetime NOT NULL DEFAULT getdate(),
	Subject nvarchar(255) NOT NULL,
	Body nvarchar(max) NULL
)
GO

CREATE TABLE hdCommentTemplates (
	TemplateID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NULL,
	Body nvarchar(max) NULL
)
GO

CREATE TABLE AutomationRules (
	RuleID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	RuleXml nvarchar(max) NULL
)
GO

CREATE TABLE NonupdatedAutomationLog (
	RuleID int NOT NULL,
	IssueID int NOT NULL
)
GO

CREATE TABLE OverdueAutomationLog (
	RuleID int NOT NULL,
	IssueID int NOT NULL
)
GO

CREATE TABLE hdAssetTypes (
	TypeID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL
)
GO

CREATE TABLE hdAssetManufacturers (
	ManufacturerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL
)
GO

CREATE TABLE hdAssetSuppliers (
	SupplierID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	Name nvarchar(255) NOT NULL
)
GO

CREATE TABLE hdAssets (
	ItemID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	InstanceID int NOT NULL DEFAULT 0,
	ModelName nvarchar(255) NOT NULL,
	ManufacturerID int NOT NULL DEFAULT 0,
	TypeID int NOT NULL DEFAULT 0,
	SupplierID int NOT NULL DEFAULT 0,
	Quantity int NOT NULL DEFAULT 1,
	SerialNumber nvarchar(255) NULL,
	Location nvarchar(255) NULL,
	Comments nvarchar(max) NULL
)
GO

CREATE TABLE hdAssetUsers (
	ItemID int NOT NULL,
	UserID int NOT NULL
)
GO

CREATE TABLE hdAssetIssues (
	ItemID int NOT NULL,
	IssueID int NOT NULL
)
GO

-- Rows a new installation starts with: the three built-in statuses (IDs 1, 2 and 3 are fixed in
-- the code), one category, the settings of instance 0 and the administrator (password "admin",
-- stored as the lower-case hex MD5 of its UTF-8 bytes, as the site stores passwords).

INSERT INTO hdStatus (Name, ButtonCaption, InstanceID) VALUES ('New', 'New', 0)
INSERT INTO hdStatus (Name, ButtonCaption, InstanceID) VALUES ('In progress', 'In progress', 0)
INSERT INTO hdStatus (Name, ButtonCaption, InstanceID) VALUES ('Closed', 'Close', 0)
GO

INSERT INTO hdCategories (Name, InstanceID, SectionID, ForTechsOnly, OrderByNumber) VALUES ('General issues', 0, NULL, 0, 0)
GO

-- Asset types, manufacturers and suppliers to file assets under (the Assets page adds assets with
-- existing ones only).
INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Computer', 0)
INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Monitor', 0)
INSERT INTO hdAssetTypes (Name, InstanceID) VALUES ('Printer', 0)
INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES ('Generic', 0)
INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES ('Other', 0)
INSERT INTO hdAssetSuppliers (Name, InstanceID) VALUES ('Local reseller', 0)
INSERT INTO hdAssetSuppliers (Name, InstanceID) VALUES ('Online store', 0)
GO

INSERT INTO hdSettings (InstanceID, Title, Lang, EmailNotificationsEnabled, FromAddress, FromName,
	SMTPServer, SMTPPort, SMTPAuthRequired, SMTPUseSSL, MailCheckerEnabled, MailCheckerInterval,
	MailCheckerNewIssuesCategoryID, NewIssuesDefaultCategoryID, MaxAttachSize,
	EmailSubjectTemplate, NewIssueEmailSubject, NewIssueEmailTemplate,
	NewIssueConfirmationSubj, NewIssueConfirmationBody,
	WelcomeEmailSubj, WelcomeEmailBody)
VALUES (0, 'Help Desk', 'en-US', 0, 'helpdesk@localhost', 'Support Team',
	'127.0.0.1', 2525, 0, 0, 0, 600,
	1, 1, 2048,
	'#Subject#', '#Subject#',
	'#What_Happened#' + char(13) + char(10) + '            ' + char(13) + char(10) + 'WHO DID THIS: #Originator#' + char(13) + char(10) + char(13) + char(10) + '---' + char(13) + char(10) + char(13) + char(10) + '#URL#' + char(13) + char(10) + 'TICKET SUBJECT: #Subject#' + char(13) + char(10) + 'TICKET BODY: #Body#' + char(13) + char(10) + char(13) + char(10) + 'TICKET CATEGORY: #Category#' + char(13) + char(10) + 'TICKET PRIORITY: #Priority#' + char(13) + char(10) + 'TICKET STATUS: #Status#' + char(13) + char(10) + 'FROM: #From# #Company#' + char(13) + char(10) + '#Custom_Fields#' + char(13) + char(10) + char(13) + char(10) + '#Most_recent_message#' + char(13) + char(10) + '---' + char(13) + char(10) + 'NOTE: When replying to this email please leave the subject-line intact.',
	'#Subject#',
	'Your ticket has been received and will be looked at shortly.' + char(13) + char(10) + char(13) + char(10) + 'TICKET SUBJECT: #Subject#' + char(13) + char(10) + '#URL#',
	'Your help desk account',
	'An account has been created for you in the help desk.' + char(13) + char(10) + char(13) + char(10) + 'Username: #username#' + char(13) + char(10) + 'Password: #password#' + char(13) + char(10) + char(13) + char(10) + '#URL#')
GO

INSERT INTO hdUsers (UserName, Email, Password, FirstName, LastName, Lang, InstanceID, IsAdministrator, Disabled, SendEmail)
VALUES ('admin', 'admin@localhost', '21232f297a57a5a743894a0e4a801fc3', 'Admin', '', '', 0, 1, 0, 1)
GO
