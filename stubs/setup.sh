#!/usr/bin/env bash
# Points the brick at the stand-in DAD server on this machine (run as root; safe to run again):
# installs mono if missing, maps the host names the stand-in serves to 127.0.0.1, and makes Mono
# trust the stand-in's root certificate.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono
fi
hosts="127.0.0.1 sw.download.example www.update.example"
grep -qxF "$hosts" /etc/hosts || echo "$hosts" >> /etc/hosts
cert-sync --quiet --user pki/root.pem
