#!/usr/bin/env bash
# Prepares this machine for the stand-ins: installs what they are built with and run on (apt-get,
# as root, only where something is missing), builds them into stubs/out/, starts cupsd when it is
# not running and adds one printer queue per stand-in printer. Nothing is ever printed on them.
set -e
cd "$(dirname "$0")"

packages="gcc make libssl-dev cups libcups2-dev"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi

make -s

running() { [ "$(lpstat -r 2> /dev/null)" = "scheduler is running" ]; }
if ! running; then
  cupsd
  for _ in $(seq 100); do running && break; sleep 0.1; done
fi

# queue and driver name (its description)
while read -r queue driver; do
  lpadmin -p "$queue" -E -v socket://localhost:9100 -m raw -D "$driver" 2> /dev/null
done <<'QUEUES'
Evolis_Primacy Evolis Primacy
Magicard_Enduro Magicard Enduro
IDP_Smart70 IDP SMART-70 Card Printer
Seaory_S22 Seaory S22
CX7600 CX 7600 USB
QUEUES
