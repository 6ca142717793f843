#!/usr/bin/env bash
# Stand-in for the smart card: makes a SoftHSM2 token in DIR and prints its serial, the serial
# argument of the sign command. With CN (and O) it also writes an RSA key and a self-signed
# certificate for CN and O, both under CKA_ID 01. Calling it again on DIR adds another token.
# DIR/lib gets links to SoftHSM under the module names the program loads, for LD_LIBRARY_PATH:
# the names in MODULES (default both, "asepkcs.dll eTPKCS11.dll"); the folder is made anew.
# Usage: make-card.sh DIR LABEL PIN [CN [O]]
set -eu
dir=$(mkdir -p "$1" && cd "$1" && pwd); label=$2; pin=$3; cn=${4:-}; org=${5:-}
module=/usr/lib/softhsm/libsofthsm2.so
export SOFTHSM2_CONF="$dir/softhsm2.conf"
mkdir -p "$dir/tokens"
[ -f "$SOFTHSM2_CONF" ] || printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\n' "$dir" > "$SOFTHSM2_CONF"
softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "so$pin" > /dev/null
read -r slot serial < <(softhsm2-util --show-slots | awk -v l="$label" '/^Slot [0-9]/ {s=$2} $1 == "Serial" {n=$3} $1 == "Label:" && $2 == l {print s, n}' | tail -n 1)
if [ -n "$cn" ]; then
    tmp=$(mktemp -d)
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/key.pem" -out "$tmp/cert.pem" -days 365 -subj "/CN=$cn${org:+/O=$org}" 2> /dev/null
    openssl pkcs8 -topk8 -nocrypt -in "$tmp/key.pem" -outform DER -out "$tmp/key.der"
    openssl x509 -in "$tmp/cert.pem" -outform DER -out "$tmp/cert.der"
    for kind in privkey cert; do
        file=$tmp/key.der; [ $kind = cert ] && file=$tmp/cert.der
        pkcs11-tool --module $module --slot "$slot" --login --pin "$pin" --write-object "$file" --type $kind --id 01 --label "$cn" > /dev/null 2>&1
    done
    rm -rf "$tmp"
fi
rm -rf "$dir/lib" && mkdir "$dir/lib"
for name in ${MODULES-asepkcs.dll eTPKCS11.dll}; do
    ln -s $module "$dir/lib/c:\\Windows\\System32\\$name"
done
echo "$serial"
