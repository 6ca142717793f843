#!/usr/bin/env bash
# Starts the program on the SoftHSM card in CARD_DIR (default ./card), made by stubs/make-card.sh
# with label "card", PIN 1234 and a certificate for "Test Signer", "Test Org" when it holds no
# token yet, linked as asepkcs.dll only (MODULES as in make-card.sh), so each card shows once.
# No arguments: the card window (on $DISPLAY). 19 arguments: sign (see README.md).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
card=${CARD_DIR:-$here/card}
if [ ! -d "$card/tokens" ]; then
    echo "token serial: $(MODULES=${MODULES:-asepkcs.dll} bash "$here/stubs/make-card.sh" "$card" card 1234 "Test Signer" "Test Org")"
fi
export SOFTHSM2_CONF="$card/softhsm2.conf" LD_LIBRARY_PATH="$card/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
exec mono "$here/bin/Debug/net48/ZalmeTra.exe" "$@"
