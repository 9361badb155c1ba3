#!/usr/bin/env bash
# Starts the stand-ins of stubs/ on 127.0.0.1 until stopped: the SMTP server (smtp.js) and the
# Telegram Bot API server (telegram.js). Installs their npm package, makes the SMTP certificate
# for 127.0.0.1 and localhost once, and adds it to this machine's trusted certificates (as root).
# Usage: bash stubs/start.sh [OUT_DIR] [SMTP_PORT] [TELEGRAM_PORT]  (defaults: stubs/out 2465 8081)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/out} smtp_port=${2:-2465} telegram_port=${3:-8081}
[ -d "$here/node_modules" ] || npm ci --prefix "$here" --no-audit --no-fund >&2
cert=$here/out/cert
if [ ! -f "$cert/smtp.crt" ]; then
  mkdir -p "$cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$cert/smtp.key" -out "$cert/smtp.crt" 2>/dev/null
fi
if ! cmp -s "$cert/smtp.crt" /usr/local/share/ca-certificates/freefront-stubs-smtp.crt; then
  cp "$cert/smtp.crt" /usr/local/share/ca-certificates/freefront-stubs-smtp.crt
  update-ca-certificates >/dev/null
fi
trap 'kill $(jobs -p) 2>/dev/null' EXIT
node "$here/smtp.js" "$smtp_port" "$out" "$cert/smtp.key" "$cert/smtp.crt" &
node "$here/telegram.js" "$telegram_port" "$out" &
wait
