<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><meta http-equiv="Content-Type" content="text/html; charset=utf-8" /><title>Trial version</title></head>
<body>
<h2>Not available in the trial version</h2>
<p>Sorry, this feature is not available in the trial version of the help desk.</p>
<p><a href="javascript:history.back()">Back</a></p>
</body>
</html>
