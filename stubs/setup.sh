#!/usr/bin/env bash
# Stand-in setup for the download host (run as root): points downloads.starfall-launcher.example at this machine and
# makes the system and Mono trust an RSA certificate for it, which stubs/DownloadHost serves.
set -euo pipefail
host=downloads.starfall-launcher.example
crt=/usr/local/share/ca-certificates/$host.crt key=/etc/ssl/private/$host.key
grep -q " $host$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
if [ ! -f "$crt" ] || [ ! -f "$key" ]; then
  # cert-sync keeps a file per subject hash and does not replace one that is there.
  [ -f "$crt" ] && rm -f "/usr/share/.mono/new-certs/Trust/$(openssl x509 -in "$crt" -noout -subject_hash).0"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" -keyout "$key" -out "$crt"
  update-ca-certificates
fi
