#!/usr/bin/env bash
# Starts Copy2Call here as a user would: the stand-in Asterisk exchange (stubs/AsteriskStandIn) on
# 127.0.0.1, then the program under Mono (under Xvfb when no display is set). Build first with the
# README's test command or `dotnet build Copy2Call.sln`. Arguments go to the program (/dial 555...);
# with the program running, a second start hands /dial, copy2call: and /shutdown to it.
# A_C2C_EXT (default 101) is the user's extension. The AMI secret is the deployment's standard
# password (astPass in Copy2Call.exe.config): when that is empty, a random one is written there once,
# as an installer would, and the stand-in is started with the same user and secret.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/Copy2Call/bin/Debug/net48
config=$bin/Copy2Call.exe.config
secret=$(sed -n 's/.*key="astPass" value="\([^"]*\)".*/\1/p' "$config")
if [ -z "$secret" ]; then
  secret=$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')
  sed -i "s/key=\"astPass\" value=\"\"/key=\"astPass\" value=\"$secret\"/" "$config"
fi
user=$(sed -n 's/.*key="astUser" value="\([^"]*\)".*/\1/p' "$config")

# Mono has no COM: the emulated Outlook key (with no profiles) lets the code find Outlook absent.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/office/16.0/outlook"

# With the program already running (a second launch: /dial, /shutdown), its stand-in is left as it is.
if ! (exec 3<>"/dev/tcp/127.0.0.1/${C2C_AMI_PORT:-5038}") 2>/dev/null; then
  mono "$root/stubs/AsteriskStandIn/bin/Debug/net48/AsteriskStandIn.exe" --user "$user" --secret "$secret" \
    --port "${C2C_AMI_PORT:-5038}" --control-port "${C2C_CONTROL_PORT:-5039}" < /dev/null &
  standin=$!
  trap 'kill $standin 2>/dev/null' EXIT
  sleep 1
fi

export A_C2C_EXT=${A_C2C_EXT:-101} A_C2C_IP=${A_C2C_IP:-127.0.0.1} MONO_IOMAP=all COPY2CALL_DISABLE_SELF_RELOCATION_FOR_TEST=1
if [ -n "${DISPLAY:-}" ]; then mono "$bin/Copy2Call.exe" "$@"; else xvfb-run -a mono "$bin/Copy2Call.exe" "$@"; fi
