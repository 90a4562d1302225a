#!/usr/bin/env bash
# Stand-in for the Windows login behind Integrated Security: a throwaway Kerberos realm in a temp
# folder (Debian's krb5-kdc krb5-admin-server krb5-user), with principals for the current user and
# for the SQL Server stand-in's SPN MSSQLSvc/localhost:PORT, its KDC on loopback port PORT+1, and a
# ticket for the current user. Prints the exports that point Kerberos at it:
#   eval "$(bash stubs/kerberos.sh PORT)"
# The KDC's pid is in $(dirname $KRB5_CONFIG)/kdc.pid.
set -e
port=$1
kdc=$((port + 1))
dir=$(mktemp -d)
cat > "$dir/krb5.conf" <<CONF
[libdefaults]
 default_realm = LOCAL
 dns_lookup_kdc = false
 rdns = false
[realms]
 LOCAL = {
  kdc = 127.0.0.1:$kdc
 }
[domain_realm]
 localhost = LOCAL
CONF
cat > "$dir/kdc.conf" <<CONF
[kdcdefaults]
 kdc_listen = 127.0.0.1:$kdc
 kdc_tcp_listen = 127.0.0.1:$kdc
[realms]
 LOCAL = {
  database_name = $dir/principal
  key_stash_file = $dir/stash
 }
[logging]
 kdc = FILE:$dir/kdc.log
CONF
export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf KRB5CCNAME=FILE:$dir/ccache
kdb5_util create -s -r LOCAL -P "stand-in" > /dev/null
kadmin.local -q "addprinc -pw stand-in $(id -un)" > /dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$port" > /dev/null 2>&1
krb5kdc -P "$dir/kdc.pid"
echo stand-in | kinit "$(id -un)" > /dev/null 2>&1
echo "export KRB5_CONFIG=$KRB5_CONFIG KRB5CCNAME=$KRB5CCNAME"
