#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:8080/ with what it needs: bash start.sh (Ctrl-C stops everything).
# The SQL Server stand-in listens on 127.0.0.1:1433, the SMTP receiver on 127.0.0.1:2525 (mail lands in .run/mail),
# and the site is served from a copy in .run/site by Mono's fastcgi server behind nginx.
# The CRM web service stand-in answers on http://127.0.0.1:8090/crm/ with the shared key crm-secret (enter both in the
# admin settings to link companies to the CRM).
# HELPDESK_RUN, HELPDESK_PORT, HELPDESK_SQL_PORT and HELPDESK_SMTP_PORT choose another folder and other ports.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=${HELPDESK_RUN:-$root/.run}
web_port=${HELPDESK_PORT:-8080}
sql_port=${HELPDESK_SQL_PORT:-1433}
smtp_port=${HELPDESK_SMTP_PORT:-2525}
export MONO_IOMAP=all
mkdir -p "$run/data" "$run/nginx" "$run/mail"/{tmp,new,cur}
dotnet build stubs/SqlServer -nologo -v q
dotnet build stubs/CrmService -nologo -v q
dotnet build 002_HelpDesk/src/HelpDesk -nologo -v q
dotnet build 001_HDCustomAction/src/HDCustomAction -nologo -v q
# A copy, so that setting the site up leaves the tracked web.config template as it is
rsync -a --delete --exclude obj --exclude /web.config 002_HelpDesk/src/HelpDesk/ "$run/site/"
[ -f "$run/site/web.config" ] || cp 002_HelpDesk/src/HelpDesk/web.config "$run/site/"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$run/data" $sql_port & pids+=($!)
dotnet stubs/CrmService/bin/Debug/net10.0/CrmService.dll $((web_port + 10)) crm-secret & pids+=($!)
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$smtp_port -c aiosmtpd.handlers.Mailbox "$run/mail" & pids+=($!)
until (echo > /dev/tcp/127.0.0.1/$sql_port) 2>/dev/null; do sleep 0.5; done

if grep -q 'data source=(local)\\;' "$run/site/web.config"; then
  # First start: what the setup form's "new database" option does, run without its window
  password=$(head -c 12 /dev/urandom | base64 | tr -dc 'a-zA-Z0-9')
  csharp -r:System.Data.dll -r:001_HDCustomAction/src/HDCustomAction/bin/HDCustomAction.exe <<CS
var cn = new System.Data.SqlClient.SqlConnection("data source=127.0.0.1,$sql_port;initial catalog=master;user id=sa;password=sa");
HDCustomAction.SqlScriptHelper.ExecuteScript(cn, System.IO.File.ReadAllText("$run/site/sql/CreateEmptyDB.sql").Replace("HDPassword1", "$password"));
HDCustomAction.SqlScriptHelper.ExecuteScript(cn, "use JitbitHelpDesk\ngo\n" + System.IO.File.ReadAllText("$run/site/sql/CreateTables.sql"));
// mail goes to the SMTP receiver started above
var db = new System.Data.SqlClient.SqlConnection("data source=127.0.0.1,$sql_port;initial catalog=JitbitHelpDesk;user id=sa;password=sa");
var smtp = new System.Data.SqlClient.SqlCommand("UPDATE hdSettings SET SMTPServer=@Server, SMTPPort=@Port WHERE InstanceID=0", db);
{ // a block, so that the shell prints none of the values
  smtp.Parameters.AddWithValue("@Server", "127.0.0.1");
  smtp.Parameters.AddWithValue("@Port", $smtp_port);
  db.Open(); smtp.ExecuteNonQuery(); db.Close();
}
CS
  sed -i "s/data source=(local)\\\\;/data source=127.0.0.1,$sql_port;/; s/password=HDPassword1\"/password=$password\"/" "$run/site/web.config"
fi

cat > "$run/nginx/nginx.conf" <<NGINX
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/nginx;
  fastcgi_temp_path $run/nginx;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$web_port;
    location / {
      root $run/site;
      fastcgi_pass 127.0.0.1:$((web_port + 1000));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
NGINX
fastcgi-mono-server4 /applications=/:"$run/site" /socket=tcp:127.0.0.1:$((web_port + 1000)) & pids+=($!)
nginx -c "$run/nginx/nginx.conf" & pids+=($!)
echo "HelpDesk: http://127.0.0.1:$web_port/ (admin / admin)"
wait
