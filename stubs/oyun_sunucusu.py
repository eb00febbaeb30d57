#!/usr/bin/env python3
"""Taklit (stand-in): oyun sunucusunun durum kapısı.

Başlatıcının 16 baytlık durum isteğini (little-endian uint32 0x5244444D + 12 sıfır bayt) yanıtlar:
aynı imza, ardından int32 oyuncu, bot ve kapasite; sayılar komut satırından gelir.
Yalnızca 127.0.0.1'e bağlanır.

Kullanım: python3 oyun_sunucusu.py <port> <oyuncu> <bot> <kapasite>
"""
import socketserver
import struct
import sys

IMZA = 0x5244444D


class Durum(socketserver.BaseRequestHandler):
    def handle(self):
        istek = b""
        while len(istek) < 16:
            parca = self.request.recv(16 - len(istek))
            if not parca:
                return
            istek += parca
        if struct.unpack("<I", istek[:4])[0] == IMZA:
            self.request.sendall(struct.pack("<Iiii", IMZA, *self.server.sayilar))


def main():
    if len(sys.argv) != 5:
        sys.exit(__doc__)
    port, oyuncu, bot, kapasite = (int(a) for a in sys.argv[1:])
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", port), Durum) as sunucu:
        sunucu.sayilar = (oyuncu, bot, kapasite)
        sunucu.serve_forever()


if __name__ == "__main__":
    main()
