#!/bin/sh
# Installs what is missing, builds everything, serves the example page and runs the tests.
set -e
cd "$(dirname "$0")"
./example/run.sh > /dev/null
MONO_IOMAP=all dotnet test tests
