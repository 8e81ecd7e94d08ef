#!/usr/bin/env bash
# Opens the setup form for a site folder (default: the copy the start command serves, .run/site):
#   bash setup.sh [SITE_FOLDER]
# Its server name is the SQL Server stand-in's: 127.0.0.1 while `bash start.sh` runs. The form signs in to the
# server with integrated security: Mono's client does that through gss-ntlmssp with the credentials named by
# NTLM_USER_FILE. Without a display it runs under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
site=$(realpath "${1:-.run/site}")
dotnet build 001_HDCustomAction/src/HDCustomAction -nologo -v q
if [ -z "${NTLM_USER_FILE:-}" ]; then
  export NTLM_USER_FILE=$(mktemp)
  echo "WORKGROUP:$(whoami):setup" > "$NTLM_USER_FILE"
fi
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a mono 001_HDCustomAction/src/HDCustomAction/bin/HDCustomAction.exe "$site"
fi
exec mono 001_HDCustomAction/src/HDCustomAction/bin/HDCustomAction.exe "$site"
