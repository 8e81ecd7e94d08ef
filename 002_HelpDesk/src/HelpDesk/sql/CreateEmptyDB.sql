-- Creates the help desk database and the SQL login the site signs in with.
-- The setup form runs this against master and puts its generated password in place of HDPassword1.
CREATE DATABASE JitbitHelpDesk
GO
CREATE LOGIN JitbitHelpDeskUser WITH PASSWORD = 'HDPassword1', DEFAULT_DATABASE = JitbitHelpDesk, CHECK_POLICY = OFF
GO
USE JitbitHelpDesk
GO
CREATE USER JitbitHelpDeskUser FOR LOGIN JitbitHelpDeskUser
GO
ALTER ROLE db_owner ADD MEMBER JitbitHelpDeskUser
GO
