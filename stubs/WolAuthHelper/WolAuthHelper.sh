#!/bin/sh
# Stand-in for the WOL sign-in helper (WolAuthHelper.exe) that LiveServerService starts when WOL
# mode is on; to use it, copy it as bin/Debug/WolAuthHelper.exe where LiveServerService looks. It
# signs in nowhere: it reads the nick, password and serial, one a line, from standard input, exits 1
# when one is blank, and else prints the SERVER lines of the file DORTATOR_WOL_SERVERS_FILE
# (default servers.txt in its folder), each tab-separated:
# SERVER name channel host map ip port players max
IFS= read -r nick
IFS= read -r password
IFS= read -r serial
for value in "$nick" "$password" "$serial"; do
  if [ -z "$(printf '%s' "$value" | tr -d ' \t\r')" ]; then
    echo "nick, password and serial are all needed" >&2
    exit 1
  fi
done
grep '^SERVER	' "${DORTATOR_WOL_SERVERS_FILE:-servers.txt}"
exit 0
