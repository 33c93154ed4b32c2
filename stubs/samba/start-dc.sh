#!/usr/bin/env bash
# Stand-in directory host: provisions a fresh Samba AD domain controller for TESTLAB.EXAMPLE (DC=testlab,DC=example) on loopback and starts it.
set -euo pipefail
cd "$(dirname "$0")/../.."
dir=$PWD/.run/samba
password=${SAMBA_ADMIN_PASSWORD:-Passw0rd.Test1}

command -v samba >/dev/null && command -v ldapsearch >/dev/null ||
    { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba samba-ad-dc ldap-utils >/dev/null; }

# A DC left by an earlier run is stopped first, so each run starts on an empty domain.
if [ -f "$dir/run/samba.pid" ]; then
    pid=$(cat "$dir/run/samba.pid")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
fi
rm -rf "$dir"
mkdir -p .run

samba-tool domain provision --targetdir="$dir" --realm=TESTLAB.EXAMPLE --domain=TESTLAB --server-role=dc \
    --dns-backend=NONE --adminpass="$password" --option="interfaces = lo" --option="bind interfaces only = yes" \
    --option="pid directory = $dir/run" >"$dir-provision.log" 2>&1
mkdir -p "$dir/run"
samba -s "$dir/etc/smb.conf" -D --option="ldap server require strong auth = no"
for _ in $(seq 120); do
    ldapsearch -x -H ldap://localhost -s base -b "" namingContexts >/dev/null 2>&1 && break
    sleep 0.5
done

# Mono's searchers bind anonymously, so anonymous reads are allowed.
samba-tool forest directory_service dsheuristics 0000002 -H ldap://localhost -U "Administrator%$password" >/dev/null
samba-tool dsacl set -H ldap://localhost -U "Administrator%$password" --objectdn="DC=testlab,DC=example" --sddl="(A;CI;RPLCLORC;;;AN)" >/dev/null

echo "$dir/run/samba.pid"
