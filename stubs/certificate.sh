#!/usr/bin/env bash
# Stands in for the user's smart card: makes sure the current user's personal store (Mono's, under
# ~/.config/.mono) holds a currently valid certificate issued by "CN=XWB Stub CA", the TokenFilter
# of the example and the tests.
set -euo pipefail
if certmgr -list -c My 2>/dev/null | grep "Issuer Name:.*CN=XWB Stub CA" >/dev/null; then exit 0; fi
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
makecert -r -n "CN=XWB Stub CA" -sv "$dir/ca.pvk" "$dir/ca.cer" >/dev/null
makecert -n "CN=XWB Stub User" -ic "$dir/ca.cer" -iv "$dir/ca.pvk" "$dir/user.cer" >/dev/null
certmgr -add -c My "$dir/user.cer" >/dev/null
