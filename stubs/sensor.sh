#!/usr/bin/env bash
# Stand-in for the dispenser's sensor board, which does not exist here.
# Usage: bash sensor.sh [PORT]   (PORT defaults to COM3)
# Makes a serial line named PORT in the current folder (a pseudo-terminal, through socat) and plays
# the sensor on it: each poll byte 'R' is answered with one byte, the number held in PORT.signal
# (0 idle, 1 approached, 2 or 3 hand cleaning, 4 to 7 bottle empty); each reset byte 'P' adds a
# line to PORT.log. Change the state with: echo 1 > PORT.signal
port=${1:-COM3}
if [ "$2" != serve ]; then
    [ -f "$port.signal" ] || echo 0 > "$port.signal"
    exec socat pty,raw,echo=0,link="$port" EXEC:"bash $0 $port serve"
fi
while IFS= read -r -n1 -d '' c; do
    case $c in
        R) if read -r n < "$port.signal" && [ -n "$n" ]; then
               printf -v h %02x "$n"
               printf "\\x$h"
           fi ;;
        P) echo P >> "$port.log" ;;
    esac
done
