/*
 * Declares the mail server protocol choice, POP or IMAP, numbered 0 and 1.
 */
using System.Net.Mail;
using System.Net.Mime;
using LumiSoft.Net.IMAP.Client;
using LumiSoft.Net.MIME;
using LumiSoft.Net.Mail;
using LumiSoft.Net;
using LumiSoft.Net.POP3.Client;

namespace NorviNix
{
    public enum ServerType { POP = 0, IMAP = 1 };
}
