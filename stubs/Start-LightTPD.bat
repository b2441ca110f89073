#!/bin/sh
# Stand-in for Start-LightTPD.bat, the script that starts LightTPD serving the web application (a
# host, not part of this project). Here it starts Debian's lighttpd in the background, bound to
# 127.0.0.1 on VsSrv.ini's [Options] NginxPort (80 when absent), serving www/ beside it (the
# stand-in for the web application; php-cgi runs its .php files). A second run while it is up
# does nothing.
cd "$(dirname "$0")" || exit 1
here=$(pwd)
state="$here/lighttpd"
mkdir -p "$state"
if [ -f "$state/lighttpd.pid" ] && kill -0 "$(cat "$state/lighttpd.pid")" 2>/dev/null; then
    exit 0
fi
port=$(awk -F= '/^[ \t]*\[/ { s = tolower($0) ~ /^[ \t]*\[[ \t]*options[ \t]*\]/; next }
    s && tolower($1) ~ /^[ \t]*nginxport[ \t]*$/ { gsub(/[ \t\r]/, "", $2); print $2; exit }' VsSrv.ini 2>/dev/null)
[ -n "$port" ] || port=80
cat > "$state/lighttpd.conf" <<CONF
server.modules = ("mod_fastcgi")
server.document-root = "$here/www"
server.bind = "127.0.0.1"
server.port = $port
server.pid-file = "$state/lighttpd.pid"
server.errorlog = "$state/error.log"
index-file.names = ("index.html", "index.php")
mimetype.assign = (".html" => "text/html")
fastcgi.server = (".php" => (("bin-path" => "/usr/bin/php-cgi", "socket" => "$state/php.sock", "max-procs" => 1)))
CONF
exec /usr/sbin/lighttpd -f "$state/lighttpd.conf"
