#!/bin/bash
# Stands in for the remote web hosting (IIS) for this project's tests and runs;
# not part of the product. Serves the site folder (the published .asmx and
# bin/) at the site root: nginx in front of fastcgi-mono-server4, both on
# 127.0.0.1. Stop with stubs/stop.sh <state folder>.
# Usage: stubs/start-web.sh <state folder> <site folder> [http port, default 8080]
set -e
[ -n "$1" ] && [ -d "$2" ] || { echo "usage: $0 <state folder> <site folder> [http port]" >&2; exit 2; }
STUBS=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
STATE=$(cd "$1" && pwd)
SITE=$(cd "$2" && pwd)
PORT=${3:-8080}
FASTCGI_PORT=$((PORT + 1))

"$STUBS/stop.sh" "$STATE"  # what an earlier run left
trap '"$STUBS/stop.sh" "$STATE"' EXIT  # on failure, leave nothing running

mkdir -p "$STATE/tmp" "$STATE/nginx"
conf=$(<"$STUBS/web/nginx.conf")
conf=${conf//@USER@/"$(id -un) $(id -gn)"}
conf=${conf//@STATE@/"$STATE"}
conf=${conf//@FASTCGI_PORT@/$FASTCGI_PORT}
conf=${conf//@PORT@/$PORT}
printf '%s\n' "$conf" > "$STATE/nginx/nginx.conf"

TMPDIR="$STATE/tmp" MONO_IOMAP=all nohup fastcgi-mono-server4 \
    --applications=/:"$SITE" --socket=tcp:127.0.0.1:$FASTCGI_PORT \
    >"$STATE/fastcgi.log" 2>&1 </dev/null &
echo $! > "$STATE/fastcgi.pid"
nginx -c "$STATE/nginx/nginx.conf" -p "$STATE/nginx" -e "$STATE/nginx/error.log"

# Up when the Mono server answers through nginx (the site may not be published yet).
until [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/")" = 404 ]; do
    kill -0 "$(cat "$STATE/fastcgi.pid")" 2>/dev/null && [ $SECONDS -lt 60 ] \
        || { echo "web host not answering on port $PORT" >&2; cat "$STATE/fastcgi.log" >&2; exit 1; }
    sleep 0.5
done
trap - EXIT
echo "http://127.0.0.1:$PORT/"
