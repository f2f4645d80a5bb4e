#!/bin/bash
# Builds every part and runs every test; exits non-zero on any failure.
set -e
cd "$(dirname "$0")"

# Mono runs the net48 parts (libgdiplus serves System.Drawing), gcc builds the User32 stand-in,
# prosody is the XMPP server of 001's tests.
PACKAGES="mono-complete libgdiplus gcc libc6-dev prosody"
if ! dpkg -s $PACKAGES > /dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $PACKAGES
fi

dotnet build BackEnd.sln

# prosody on 127.0.0.1:5222 with two accounts, in a folder of this run's own
export PROSODY_RUN="$(mktemp -d)"
PROSODY_CONFIG="$PWD/stubs/prosody/prosody.cfg.lua"
prosodyctl --config "$PROSODY_CONFIG" register alice localhost P > /dev/null 2>&1
prosodyctl --config "$PROSODY_CONFIG" register bob localhost Q > /dev/null 2>&1
prosody -F --config "$PROSODY_CONFIG" > /dev/null 2>&1 &
PROSODY_PID=$!
trap 'kill $PROSODY_PID; rm -rf "$PROSODY_RUN"' EXIT
for i in $(seq 50); do
	(echo > /dev/tcp/127.0.0.1/5222) 2> /dev/null && break
	sleep 0.2
done

dotnet test BackEnd.sln --no-build
