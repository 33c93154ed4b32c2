#!/usr/bin/env bash
# Installs what is missing, builds, starts the Samba DC, then runs the tests ("test") or the service with its stand-ins ("start").
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-test}
export SAMBA_ADMIN_PASSWORD=${SAMBA_ADMIN_PASSWORD:-Passw0rd.Test1}
export PATH=$PWD/.tools:$PATH MONO_IOMAP=all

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
cp .run/Secrets.config 003_ActiveDirectoryTests/bin/Debug/net48/

if [ "$mode" = test ]; then
    exec dotnet test ActiveDirectory.slnx --no-build
fi
