#!/usr/bin/env bash
# Stand-in for the printers (a device that cannot be had here): starts CUPS (Debian's cups) and adds three
# virtual queues on Debian's printer-driver-cups-pdf. "PDF" is the queue the program treats as a virtual PDF
# printer (it exports instead of printing); "Office_Printer" (the default, one-sided) and "Office_Duplex" are
# printed through CUPS, and cups-pdf writes each job it receives as a PDF file under ~/PDF of the job's user
# (/root/PDF when run as root). "Office_Duplex" has cups-pdf's PPD with Duplex, InputSlot and MediaType
# appended, as a printer with two-sided printing, trays and media types would offer them. Needs root.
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
duplex=$(mktemp --suffix=.ppd)
trap 'rm -f "$duplex"' EXIT
cat "$ppd" - >"$duplex" <<'PPD'

*OpenGroup: Paper/Paper Handling
*OpenUI *Duplex/Two-Sided: PickOne
*OrderDependency: 50 AnySetup *Duplex
*DefaultDuplex: None
*Duplex None/Off: "<</Duplex false>>setpagedevice"
*Duplex DuplexNoTumble/Long Edge: "<</Duplex true /Tumble false>>setpagedevice"
*Duplex DuplexTumble/Short Edge: "<</Duplex true /Tumble true>>setpagedevice"
*CloseUI: *Duplex
*OpenUI *InputSlot/Media Source: PickOne
*OrderDependency: 50 AnySetup *InputSlot
*DefaultInputSlot: Auto
*InputSlot Auto/Automatic: ""
*InputSlot Tray1/Tray 1: "<</MediaPosition 1>>setpagedevice"
*InputSlot Tray2/Tray 2: "<</MediaPosition 2>>setpagedevice"
*CloseUI: *InputSlot
*OpenUI *MediaType/Media Type: PickOne
*OrderDependency: 50 AnySetup *MediaType
*DefaultMediaType: Auto
*MediaType Auto/Automatic: ""
*MediaType Plain/Plain Paper: "<</MediaType (Plain)>>setpagedevice"
*MediaType Heavy/Heavy Paper: "<</MediaType (Heavy)>>setpagedevice"
*CloseUI: *MediaType
*CloseGroup: Paper
PPD

for queue in PDF Office_Printer Office_Duplex; do
  [ "$queue" = Office_Duplex ] && ppd=$duplex
  lpadmin -p "$queue" -E -v cups-pdf:/ -P "$ppd"
  cupsenable "$queue"
  cupsaccept "$queue"
done
lpadmin -d Office_Printer
lpstat -p -d
