<%@ Language="VBScript" %>
<%
' Signs the Windows user of this IIS site into the help desk. Put this file on an IIS site (or folder)
' with Windows authentication on and anonymous access off, set the two values below, and link your
' users to it. It reads the signed-in user (DOMAIN\user), finds the user's e-mail in Active Directory
' and goes to the help desk's User/AutoLogin with a hash of user name, e-mail and the shared secret
' (the "auto-login shared secret" of the help desk's general settings).

Const HelpDeskUrl = "http://127.0.0.1/"   ' the address of the help desk, ending with "/"
Const SharedSecret = ""                   ' the same text as in the help desk's settings

Function GetEmail(accountName)
	Dim cn, rs, root
	Set cn = CreateObject("ADODB.Connection")
	cn.Provider = "ADsDSOObject"
	cn.Open "Active Directory Provider"
	Set root = GetObject("LDAP://RootDSE")
	Set rs = cn.Execute("<LDAP://" & root.Get("defaultNamingContext") & ">;(sAMAccountName=" & accountName & ");mail;subtree")
	GetEmail = ""
	If Not rs.EOF Then
		If Not IsNull(rs("mail")) Then GetEmail = rs("mail")
	End If
	cn.Close
End Function

Function MD5Hex(text)
	Dim bytes, el
	bytes = CreateObject("System.Text.UTF8Encoding").GetBytes_4(text)
	bytes = CreateObject("System.Security.Cryptography.MD5CryptoServiceProvider").ComputeHash_2((bytes))
	Set el = CreateObject("MSXML2.DOMDocument").createElement("hash")
	el.dataType = "bin.hex"
	el.nodeTypedValue = bytes
	MD5Hex = LCase(el.text)
End Function

Dim userName, email
userName = Request.ServerVariables("LOGON_USER")
If userName = "" Then
	Response.Write "No Windows user: turn Windows authentication on and anonymous access off for this script."
	Response.End
End If
email = GetEmail(Mid(userName, InStr(userName, "\") + 1))

Response.Redirect HelpDeskUrl & "User/AutoLogin?username=" & Server.URLEncode(userName) & _
	"&email=" & Server.URLEncode(email) & "&userHash=" & MD5Hex(userName & email & SharedSecret)
%>
