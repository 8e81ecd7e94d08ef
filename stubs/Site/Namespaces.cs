// Namespaces the code names only in using directives (outside libraries with no type used); one empty class each makes the namespace exist.
namespace Microsoft.ApplicationBlocks.Data
{
	internal static class ApplicationBlocksDataNamespace { }
}

namespace NorviNix.Security
{
	internal static class NorviNixSecurityNamespace { }
}

namespace LumiSoft.Net
{
	internal static class LumiSoftNetNamespace { }
}

namespace LumiSoft.Net.IMAP.Client
{
	internal static class LumiSoftImapClientNamespace { }
}

namespace LumiSoft.Net.POP3.Client
{
	internal static class LumiSoftPop3ClientNamespace { }
}

namespace LumiSoft.Net.SMTP.Client
{
	internal static class LumiSoftSmtpClientNamespace { }
}

namespace ActiveUp.Net.Imap4
{
	internal static class ActiveUpImap4Namespace { }
}
