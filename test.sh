#!/usr/bin/env bash
# Installs what is missing, builds everything and runs all tests (the README's test command).
# The servers the tests need and the tests themselves run in a private network namespace where
# the machine allows one, so that their fixed ports on 127.0.0.1 never meet another run's.
set -euo pipefail
cd "$(dirname "$0")"
APT_PACKAGES="mono-complete locales xvfb xauth"

if [ "${1:-}" != "--inner" ]; then
    missing=""
    for p in $APT_PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
    if [ -n "$missing" ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
    fi
    if ! locale -a 2>/dev/null | grep -qi '^de_DE\.utf-\?8$'; then
        sed -i 's/^# *de_DE.UTF-8 UTF-8/de_DE.UTF-8 UTF-8/' /etc/locale.gen && locale-gen >/dev/null || true
    fi
    dotnet build Alnolin.slnx -nologo -v q
    if unshare -n true 2>/dev/null; then exec unshare -n "$0" --inner; fi
fi
ip link set lo up 2>/dev/null || true

export LANG=de_DE.UTF-8 LC_ALL=de_DE.UTF-8 MONO_IOMAP=all

# TEST_FILTER (a dotnet test --filter expression) runs a part of the tests;
# the WinForms tests draw on a virtual display (xvfb-run picks a free one)
xvfb-run -a dotnet test tests/Tests.csproj --no-build -nologo ${TEST_FILTER:+--filter "$TEST_FILTER"}
