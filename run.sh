#!/usr/bin/env bash
# Builds, tests and starts the two programs under Mono, with what they need on a machine without
# SQL Server, printers or a desktop (see README.md):
#   bash run.sh test      build both programs and run the tests
#   bash run.sh service   start the print service (tray program)
#   bash run.sh editor    start the template editor
set -euo pipefail
cd "$(dirname "$0")"
BIN=$PWD/001_PrintService/bin/Debug/net48
DATA=${PRINT_DATA:-$HOME/.printservice}

# The printer stand-in: CUPS with a cups-pdf queue for each name; every printed page lands as a
# PDF in $HOME/PDF.
start_printers() {
  cups_up() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
  cups_up || cupsd
  for _ in $(seq 50); do cups_up && break; sleep 0.2; done
  for queue in "$@"; do
    lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
  done
}

# Xvfb where no desktop runs, and with "tray" a system tray (trayer) for the tray icon.
start_display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
    if [ "${1:-}" = tray ] && ! pgrep -x trayer >/dev/null; then
      trayer --edge top --align right --widthtype request --height 32 --transparent false >/dev/null 2>&1 &
      sleep 1
    fi
  fi
}

# The SQL Server stand-in on 127.0.0.1:1433 (dbconfig.json points there), data in $DATA/print.db.
start_sqlserver() {
  mkdir -p "$DATA"
  if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    nohup python3 stubs/sqlserver/sqlserver_stub.py --port 1433 --db "$DATA/print.db" \
      --schema 001_PrintService/sql/schema.sql >"$DATA/sqlserver.log" 2>&1 &
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
  fi
}

case "${1:-}" in
  test)
    start_printers Cocina80
    start_display
    dotnet test PrintSystem.slnx
    ;;
  service)
    dotnet build -v q 001_PrintService/PrintService.csproj
    start_sqlserver
    start_printers Cocina80 Barra40
    start_display tray
    exec mono "$BIN/PrintService.exe"
    ;;
  editor)
    [ -f "$BIN/PrintTemplateEditor.exe" ] || dotnet build -v q 001_PrintService/PrintService.csproj
    start_display
    exec mono "$BIN/PrintTemplateEditor.exe"
    ;;
  *)
    echo "usage: bash run.sh test|service|editor" >&2
    exit 2
    ;;
esac
