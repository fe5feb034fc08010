#!/usr/bin/env bash
# Starts the Setup here with the stand-ins of stubs/: the panel's API in the background (stopped
# when the Setup closes), sc.exe on PATH, setup.config.json beside a scratch copy of the exe, and
# that scratch folder as the working directory. Run it as root (the Setup's administrator check).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/CreditLock.Agent.slnx" -nologo -v q

work="$(mktemp -d /tmp/creditlock-setup.XXXXXX)"
cp -r "$root/CreditLock.Agent.Setup/bin/Debug/net48/." "$work"
cp "$root/stubs/setup.config.json" "$work"
code="$(sed -n 's/.*"EnrollmentCode": *"\([^"]*\)".*/\1/p' "$root/stubs/setup.config.json")"

mono "$root/stubs/api/bin/Debug/net48/CreditLock.Agent.ApiStub.exe" --port 3000 "$code" &
trap 'kill $!' EXIT
export PATH="$root/stubs/bin:$PATH"
cd "$work"
if [ -n "${DISPLAY:-}" ]; then
    mono CreditLock.Agent.Setup.exe
else
    xvfb-run -a mono CreditLock.Agent.Setup.exe
fi
