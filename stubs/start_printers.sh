#!/usr/bin/env bash
# Stand-in for the printers (a device that cannot be had here): starts CUPS (Debian's cups) and adds two
# virtual queues on Debian's printer-driver-cups-pdf. "PDF" is the queue the program treats as a virtual PDF
# printer (it exports instead of printing); "Office_Printer" is printed through CUPS, and cups-pdf writes
# each job it receives as a PDF file under ~/PDF of the job's user (/root/PDF when run as root). Needs root.
# Usage: stubs/start_printers.sh
set -euo pipefail

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  cupsd
  for _ in $(seq 50); do
    lpstat -r 2>/dev/null | grep -q "is running" && break
    sleep 0.2
  done
fi

ppd=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
for queue in PDF Office_Printer; do
  lpadmin -p "$queue" -E -v cups-pdf:/ -P "$ppd"
  cupsenable "$queue"
  cupsaccept "$queue"
done
lpadmin -d Office_Printer
lpstat -p -d
