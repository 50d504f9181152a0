#!/usr/bin/env bash
# Runs a local SMTP server with STARTTLS on 127.0.0.1:${SMTPPORT:-2525} for the host's contact page
# (FeedbackService sends with EnableSsl = true) and prints each mail it takes. Installs Debian's
# python3-aiosmtpd when it is absent and trusts a self-signed certificate for localhost. Start the
# host with Email__SmtpPort=2525.
set -euo pipefail
SMTPPORT="${SMTPPORT:-2525}"
if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || ! command -v openssl >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd openssl ca-certificates >/dev/null
fi
DIR=/tmp/databasechat-smtp
if [ ! -f "$DIR/cert.pem" ]; then
  mkdir -p "$DIR"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$DIR/key.pem" -out "$DIR/cert.pem" \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
  cp "$DIR/cert.pem" /usr/local/share/ca-certificates/databasechat-smtp.crt
  update-ca-certificates >/dev/null 2>&1
fi
exec /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTPPORT" --tlscert "$DIR/cert.pem" --tlskey "$DIR/key.pem"
