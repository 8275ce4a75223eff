#!/usr/bin/env python3
# Stand-in for the serial scale, which this machine lacks; it is not the real device.
# It opens a pseudo-terminal and links it under the port name MarketScale opens (COM<n>,
# relative to the folder MarketScale starts in). The weigh code is answered with the load
# less the tare, as ASCII text; the zero code sets the tare to the load and sends nothing.
# Each line on standard input sets the load in kg; it ends at the end of that input.
# Use: balanca.py LINK [CODIGO_PESAR=5] [CODIGO_ZERAR=90]
import os, select, sys, tty

link = sys.argv[1]
pesar = int(sys.argv[2]) if len(sys.argv) > 2 else 5
zerar = int(sys.argv[3]) if len(sys.argv) > 3 else 90
mestre, escravo = os.openpty()
tty.setraw(escravo)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(escravo), link)
carga = tara = 0.0
print(f"balanca em {link}", flush=True)
try:
    while True:
        prontos, _, _ = select.select([mestre, sys.stdin], [], [])
        if sys.stdin in prontos:
            linha = sys.stdin.readline()
            if not linha:
                break
            if linha.strip():
                carga = float(linha)
        if mestre in prontos:
            for codigo in os.read(mestre, 256):
                if codigo == pesar:
                    os.write(mestre, f"{carga - tara:.2f}".encode())
                elif codigo == zerar:
                    tara = carga
finally:
    os.remove(link)
