#!/bin/bash
# Starts the built site: Mono's FastCGI server on 127.0.0.1:9000 behind nginx on 127.0.0.1:8080.
# Expects MariaDB up with the schema and the solution built.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
pidfile=/tmp/telravio-fastcgi.pid
if [ -f $pidfile ]; then kill "$(cat $pidfile)" 2>/dev/null || true; rm -f $pidfile; sleep 1; fi
# Mono takes the culture from LANG; the site's settings use en-US (web.config), also outside requests.
LANG=en_US.UTF-8 fastcgi-mono-server4 /applications=/:"$dir/site" /socket=tcp:127.0.0.1:9000 >/tmp/telravio-fastcgi.log 2>&1 &
echo $! >$pidfile
if [ -f /tmp/telravio-nginx.pid ]; then nginx -p "$dir/" -c "$dir/nginx.conf" -s stop 2>/dev/null || true; sleep 1; fi
nginx -p "$dir/" -c "$dir/nginx.conf"
for i in $(seq 120); do
	if curl -s -o /dev/null -f http://127.0.0.1:8080/Login.aspx; then
		echo "Telravio runs at http://127.0.0.1:8080/ (sign in as admin/admin and change that password at once)"
		exit 0
	fi
	sleep 1
done
echo "The site did not answer; see /tmp/telravio-fastcgi.log" >&2
exit 1
