#!/usr/bin/env bash
# Builds the stand-in native adapter (see norrevio_signalsmith.c) as bin/NorreVio.Signalsmith.dll
# (an ELF shared object under the name the managed code loads). Needs gcc and librubberband-dev.
# 001_NorreVioAudio copies it beside the program when it exists. Called by .ci/run before the tests.
set -euo pipefail
cd "$(dirname "$0")"
if command -v apt-get >/dev/null 2>&1 && [ ! -f /usr/include/rubberband/rubberband-c.h ]; then
  apt-get update -qq && apt-get install -y -qq librubberband-dev >/dev/null
fi
mkdir -p bin
flags=$(pkg-config --cflags --libs rubberband 2>/dev/null || echo -lrubberband)
gcc -O2 -shared -fPIC -Wall -o bin/NorreVio.Signalsmith.dll norrevio_signalsmith.c $flags -lm
