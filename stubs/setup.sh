#!/usr/bin/env bash
# Prepares this machine for the stand-ins: installs what they are built with (apt-get, as root,
# only where something is missing) and builds them into stubs/out/.
set -e
cd "$(dirname "$0")"

packages="gcc make libssl-dev"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi

make -s
