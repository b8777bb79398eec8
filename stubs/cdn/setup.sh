#!/usr/bin/env bash
# Setup for the stand-in for the vendor's download server: run as root, as often as you like.
# Makes a CA and a certificate for downloads.vendor.example in certs/ (kept out of git),
# trusts the CA on this machine (update-ca-certificates hands it on to Mono through
# ca-certificates-mono) and maps downloads.vendor.example to 127.0.0.1 in /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs
if [ ! -f certs/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Layered Human stand-in CA $(openssl rand -hex 8)" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=downloads.vendor.example" \
    -keyout certs/server.key -out certs/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:downloads.vendor.example\n' > certs/server.ext
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial \
    -days 3650 -extfile certs/server.ext -out certs/server.crt 2>/dev/null
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/layeredhuman-standin.crt; then
  cp certs/ca.crt /usr/local/share/ca-certificates/layeredhuman-standin.crt
  update-ca-certificates >/dev/null
fi
grep -q '^127\.0\.0\.1[[:space:]]\+downloads\.vendor\.example$' /etc/hosts ||
  echo '127.0.0.1 downloads.vendor.example' >> /etc/hosts
