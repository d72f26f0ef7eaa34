#!/bin/bash
# Stops the stand-ins (for the Windows domain sign-in, SQL Server, web servers)
# that this project's tests and runs started; not part of the product.
# Usage: stubs/stop.sh <state folder> -- kills the process of every *.pid file
# in that folder and its subfolders, then removes the pid file.
[ -n "$1" ] || { echo "usage: $0 <state folder>" >&2; exit 2; }
[ -d "$1" ] || exit 0
find "$1" -name '*.pid' -type f | while read -r f; do
    pid=$(cat "$f" 2>/dev/null)
    if [ -n "$pid" ] && kill "$pid" 2>/dev/null; then
        for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        kill -9 "$pid" 2>/dev/null
    fi
    rm -f "$f"
done
exit 0
