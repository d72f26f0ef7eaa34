#!/bin/bash
# Stand-in for the Windows domain sign-in (a private Kerberos realm) and for
# SQL Server (stubs/SqlServer), for this project's tests and runs on Linux.
# Not part of the product.
# Usage: stubs/start-sql.sh <state folder> [sql port, default 14330]
set -e
[ -n "$1" ] || { echo "usage: $0 <state folder> [sql port]" >&2; exit 2; }
STUBS=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
STATE=$(cd "$1" && pwd)
PORT=${2:-14330}
REALM=SYNC.TEST
KDC_PORT=8888
K=$STATE/krb5

# Start afresh: stop what an earlier run left, drop the old realm.
"$STUBS/stop.sh" "$STATE"
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
rm -rf "$K"
mkdir -p "$K" "$STATE/data"
trap '"$STUBS/stop.sh" "$STATE"' EXIT  # on failure, leave nothing running

cat > "$K/krb5.conf" <<CONF
[libdefaults]
    default_realm = $REALM
    dns_lookup_kdc = false
    dns_lookup_realm = false
    dns_canonicalize_hostname = false
    rdns = false
[realms]
    $REALM = {
        kdc = 127.0.0.1:$KDC_PORT
    }
[domain_realm]
    localhost = $REALM
    127.0.0.1 = $REALM
CONF
cat > "$K/kdc.conf" <<CONF
[kdcdefaults]
    kdc_listen = 127.0.0.1:$KDC_PORT
    kdc_tcp_listen = 127.0.0.1:$KDC_PORT
[realms]
    $REALM = {
        database_name = $K/principal
        key_stash_file = $K/stash
        acl_file = $K/kadm5.acl
        max_life = 1d
        max_renewable_life = 7d
    }
[logging]
    kdc = FILE:$K/kdc.log
    default = FILE:$K/kdc.log
CONF
export KRB5_CONFIG=$K/krb5.conf KRB5_KDC_PROFILE=$K/kdc.conf
export KRB5CCNAME=FILE:$K/ccache

kdb5_util create -s -r $REALM -P stub-master-password >/dev/null
kadmin.local -r $REALM -q "addprinc -clearpolicy -pw syncuser-password syncuser" >/dev/null
kadmin.local -r $REALM -q "addprinc -clearpolicy -randkey MSSQLSvc/localhost:$PORT" >/dev/null
krb5kdc -P "$K/krb5kdc.pid"
echo syncuser-password | kinit syncuser >/dev/null

dotnet build "$STUBS/SqlServer/SqlServer.csproj" -c Release -o "$STATE/sqlserver" \
    --artifacts-path "$STATE/build" \
    -v q -nologo >"$STATE/sqlserver-build.log" 2>&1 \
    || { cat "$STATE/sqlserver-build.log" >&2; exit 1; }
nohup dotnet "$STATE/sqlserver/SqlServer.dll" "$PORT" "$STATE/data" \
    >"$STATE/sqlserver.log" 2>&1 </dev/null &
echo $! > "$STATE/sqlserver.pid"
for i in $(seq 150); do
    kill -0 "$(cat "$STATE/sqlserver.pid")" 2>/dev/null \
        || { cat "$STATE/sqlserver.log" >&2; exit 1; }
    up $PORT && break
    sleep 0.2
done
up $PORT || { echo "SQL stand-in not answering on $PORT" >&2; exit 1; }

cat > "$STATE/env" <<ENV
export KRB5_CONFIG=$KRB5_CONFIG
export KRB5CCNAME=$KRB5CCNAME
ENV
trap - EXIT
cat "$STATE/env"
