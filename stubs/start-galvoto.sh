#!/usr/bin/env bash
# Starts Galvoto on this machine: the backend stand-in on 127.0.0.1, then the Revit stand-in with the add-in and the
# sample model. Build first (README). Usage: stubs/start-galvoto.sh [--sign-in] [action ...]
# Actions are those of stubs/Revit/README.md, each one quoted argument ("click AutoTag", idle, "save out/model.json").
# --sign-in first signs in through the client's own AuthSessionManager (stubs/sign-in.csx), so this start restores the session.
# Stand-in for the device identity a Windows machine holds, which the trial fingerprint reads (README).
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${GALVOTO_PORT:-5080}"
export GALVOTO_API="http://127.0.0.1:$PORT/" GALVOTO_EMAIL="${GALVOTO_EMAIL:-user@example.com}" GALVOTO_PASSWORD="${GALVOTO_PASSWORD:-secret}"
CFG="${XDG_CONFIG_HOME:-$HOME/.config}/Galvoto"
mkdir -p "$CFG"
printf '{"apiBaseUrl":"%s"}\n' "$GALVOTO_API" > "$CFG/host-config.json"
printf '{"baseUrl":"%s"}\n' "$GALVOTO_API" > "$CFG/galvoto-api.json"
# Device identity: MachineGuid in Mono's registry from this machine's id, PROCESSOR_IDENTIFIER in Windows' form from /proc/cpuinfo.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$CFG/registry}"
KEY="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/cryptography"
if [ ! -f "$KEY/values.xml" ]; then
  ID=$(cat /etc/machine-id 2>/dev/null || true); ID=$(echo "${ID:-$(cat /proc/sys/kernel/random/uuid)}" | sed -E 's/^(.{8})(.{4})(.{4})(.{4})(.{12})$/\1-\2-\3-\4-\5/')
  mkdir -p "$KEY" && printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$ID" > "$KEY/values.xml"
fi
export PROCESSOR_IDENTIFIER="${PROCESSOR_IDENTIFIER:-$(awk -F': *' '/^vendor_id/{v=$2} /^cpu family/{f=$2} /^model\t/{m=$2} /^stepping/{s=$2; exit}
  END{printf "%s Family %s Model %s Stepping %s, %s", v=="AuthenticAMD" ? "AMD64" : "Intel64", f, m, s, v}' /proc/cpuinfo)}"
mono stubs/GalvotoApi/bin/Debug/net48/GalvotoApi.exe --port "$PORT" --email "$GALVOTO_EMAIL" --password "$GALVOTO_PASSWORD" \
  ${GALVOTO_BACKEND_ARGS:-} > "$CFG/backend-stand-in.log" 2>&1 &
BACKEND=$!
trap 'kill $BACKEND 2>/dev/null || true; echo "backend stand-in log: $CFG/backend-stand-in.log"' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.2; done
HOST=out/R2024/Host
if [ "${1:-}" = "--sign-in" ]; then
  shift
  MONO_PATH="stubs/Revit/bin/Debug/net48:$HOST:$HOST/CommandPack/current" csharp -lib:"$HOST" -lib:"$HOST/CommandPack/current" stubs/sign-in.csx
fi
mono stubs/Revit/bin/Debug/net48/Revit.exe "$HOST/Galvoto.addin" "open stubs/Revit/models/sample.json" "$@"
