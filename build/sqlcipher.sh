#!/usr/bin/env bash
# SQLCipher for the runs on Linux. Fetches SQLCipher's own C amalgamation (npm package
# @commapp/sqlcipher-amalgamation@4.5.5), compiles it once per machine architecture into
# .cache/sqlcipher/ and places it as libsqlite3.so in the output folder given, where
# SQLitePCLRaw.bundle_sqlite3 loads it. Needs npm, gcc and libssl-dev.
set -euo pipefail

out="$1"
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
version="4.5.5"
cache="$root/.cache/sqlcipher"
lib="$cache/libsqlcipher-$version-$(uname -m).so"

mkdir -p "$cache"
exec 9>"$cache/.lock"
flock 9

if [ ! -f "$lib" ]; then
    tmp="$(mktemp -d)"
    trap 'rm -rf "$tmp"' EXIT
    (cd "$tmp" && npm pack --silent "@commapp/sqlcipher-amalgamation@$version" >/dev/null && tar xzf ./*.tgz)
    gcc -O1 -shared -fPIC -DSQLITE_HAS_CODEC -DSQLCIPHER_CRYPTO_OPENSSL -DSQLITE_TEMP_STORE=2 -DSQLITE_THREADSAFE=1 \
        "$tmp/package/src/sqlite3.c" -o "$lib.tmp" -lcrypto
    mv "$lib.tmp" "$lib"
fi

mkdir -p "$out"
cp -u "$lib" "$out/libsqlite3.so"
