#!/usr/bin/env bash
# Runs the example against the stand-ins in stubs/: the broker server replacement on port 9200 and
# the token service stand-in on 9201, the port of App.config's SAML_URL. Stops them when it ends.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example -nologo -v q
dotnet build stubs/servers -nologo -v q
bash stubs/certificate.sh
mono stubs/servers/bin/Debug/net48/StubServers.exe 9200 9201 &
stubs=$!
trap 'kill $stubs 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/9201) 2>/dev/null; do sleep 0.2; done
mono example/bin/Debug/net48/Example.exe 127.0.0.1 9200
