#!/bin/sh
# Serves one page of example/site through the example host and prints its HTML:
# ./example/run.sh [PAGE [QUERY [FORM-DATA]]]
set -e
cd "$(dirname "$0")/.."
if ! dpkg -s mono-devel libmono-system-web4.0-cil >/dev/null 2>&1; then
  (apt-get update && apt-get install -y mono-devel libmono-system-web4.0-cil) >&2
fi
install -D -m 644 stubs/SharePoint/DOCICON.XML "/Common Files/Microsoft Shared/web server extensions/12/TEMPLATE/XML/DOCICON.XML"
dotnet build example/Host -nologo -v q >&2
MONO_IOMAP=all exec mono example/site/bin/Host.exe example/site "${1:-Default.aspx}" "$2" ${3+"$3"}
