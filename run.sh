#!/usr/bin/env bash
# Installs what is missing, builds, starts the Samba DC, then runs the tests ("test") or the service with its stand-ins ("start").
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-test}
export SAMBA_ADMIN_PASSWORD=${SAMBA_ADMIN_PASSWORD:-Passw0rd.Test1}
# Mono's LDAP client can abort the process when the GC finalizes an open connection; a large
# nursery keeps collections out of the test run and the service's early passes.
export PATH=$PWD/.tools:$PATH MONO_GC_PARAMS=nursery-size=1g

command -v mono >/dev/null && command -v mono-service >/dev/null ||
    { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null; }
command -v pwsh >/dev/null || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
dotnet build ActiveDirectory.slnx -nologo -v q
bash stubs/samba/start-dc.sh

# The settings that Engine and LocalAd decrypt with the machine name, written beside each program.
api=stubs/ProvisioningApi/bin/Debug/net48/ProvisioningApi.exe
machine=$(hostname); machine=${machine%%.*}
sample() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" stubs/ProvisioningApi/sample.json; }
encrypted() { mono "$api" encrypt "$machine" "$1"; }
mkdir -p .run
cat > .run/Secrets.config <<XML
<appSettings>
  <add key="ClientId" value="$(encrypted "$(sample clientId)")" />
  <add key="ClientSecret" value="$(encrypted "$(sample clientSecret)")" />
  <add key="Ldap.User" value="$(encrypted 'TESTLAB\Administrator')" />
  <add key="Ldap.User.Password" value="$(encrypted "$SAMBA_ADMIN_PASSWORD")" />
</appSettings>
XML
cp .run/Secrets.config ActiveDirectory.Tests/bin/Debug/net48/

if [ "$mode" = test ]; then
    exec dotnet test ActiveDirectory.slnx --no-build
fi

# start: the API stand-in serves the sample, the registry gets its organisation id and a fresh
# sequence for the fresh domain, and mono-service runs the service with a pass every minute.
service=ActiveDirectory.WindowsService/bin/Debug/net48
sed 's|</appSettings>|  <add key="Interval" value="1" />\n</appSettings>|' .run/Secrets.config > $service/Secrets.config
for pidfile in .run/api.pid .run/service.lock; do
    [ -f $pidfile ] && kill "$(cat $pidfile)" 2>/dev/null && sleep 1
    rm -f $pidfile
done
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\SOFTWARE\ActiveDirectory.Core\", \"OrganisationId\", \"$(sample organisationId)\");
    Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\SOFTWARE\ActiveDirectory.Core\", \"Sequence\", 0L, Microsoft.Win32.RegistryValueKind.QWord);"
rm -rf .run/eventlog
nohup mono "$api" stubs/ProvisioningApi/sample.json > .run/api.log 2>&1 &
echo $! > .run/api.pid
MONO_EVENTLOG_TYPE=local:$PWD/.run/eventlog mono-service -l:$PWD/.run/service.lock -d:$PWD/$service ActiveDirectory.WindowsService.exe
sleep 2
echo "API stand-in pid $(cat .run/api.pid), service pid $(cat .run/service.lock), DC pid $(cat .run/samba/run/samba.pid)"
echo "Log: .run/eventlog/Application/*.log"
