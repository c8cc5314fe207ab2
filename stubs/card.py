#!/usr/bin/env python3
"""Stand-in for a tachograph driver card in a PC/SC reader.

It connects to Debian's vsmartcard-vpcd reader driver (loaded by pcscd, listening on
localhost port 35963) as its virtual card, and answers as a driver card holding the files of
the card file (.DDD) it is given: SELECT of the tachograph application and of each file,
READ BINARY, and the hash (PERFORM HASH OF FILE) and signature (COMPUTE DIGITAL SIGNATURE)
commands. The signature is a padded SHA-1 of the file, not a real RSA signature.

    python3 stubs/card.py stubs/sample.ddd [port]
"""
import hashlib
import socket
import struct
import sys
import time

ATR = bytes.fromhex("3B80800101")
AID = bytes.fromhex("FF544143484F")
MASTER_FILES = (0x0002, 0x0005)


def load(path):
    """The data records of a card file, by file id."""
    files, data, at = {}, open(path, "rb").read(), 0
    while at + 5 <= len(data):
        fid, kind, length = struct.unpack(">HBH", data[at:at + 5])
        if kind == 0:
            files[fid] = data[at + 5:at + 5 + length]
        at += 5 + length
    return files


def sign(digest):
    """A 128-byte block in the form of a PKCS #1 v1.5 signature of the hash."""
    return b"\x00\x01" + b"\xff" * (128 - 3 - len(digest)) + b"\x00" + digest


class Card:
    def __init__(self, files):
        self.files = files
        self.reset()

    def reset(self):
        self.in_application = False
        self.current = None
        self.digest = None

    def answer(self, apdu):
        if len(apdu) < 4:
            return b"\x67\x00"
        cla, ins, p1, p2 = apdu[:4]
        body = apdu[5:5 + apdu[4]] if len(apdu) > 5 else b""
        if cla not in (0x00, 0x80):
            return b"\x6E\x00"
        if cla == 0x00 and ins == 0xA4:
            return self.select(p1, body)
        if cla == 0x00 and ins == 0xB0:
            return self.read(p1 << 8 | p2, apdu[4] if len(apdu) == 5 else 0)
        if cla == 0x80 and ins == 0x2A and p1 == 0x90 and p2 == 0x00:
            if self.current is None:
                return b"\x69\x86"
            self.digest = hashlib.sha1(self.files[self.current]).digest()
            return b"\x90\x00"
        if cla == 0x00 and ins == 0x2A and p1 == 0x9E and p2 == 0x9A:
            if self.digest is None:
                return b"\x69\x85"
            signature, self.digest = sign(self.digest), None
            return signature + b"\x90\x00"
        return b"\x6D\x00"

    def select(self, p1, body):
        if p1 == 0x04:
            if body != AID:
                return b"\x6A\x82"
            self.in_application, self.current = True, None
            return b"\x90\x00"
        if p1 == 0x02 and len(body) == 2:
            fid = body[0] << 8 | body[1]
            here = fid not in MASTER_FILES if self.in_application else fid in MASTER_FILES
            if not here or fid not in self.files:
                return b"\x6A\x82"
            self.current, self.digest = fid, None
            return b"\x90\x00"
        return b"\x6A\x86"

    def read(self, offset, wanted):
        if self.current is None:
            return b"\x69\x86"
        data = self.files[self.current]
        if offset >= len(data):
            return b"\x6B\x00"
        wanted = wanted or 256
        chunk = data[offset:offset + wanted]
        return chunk + (b"\x62\x82" if len(chunk) < wanted else b"\x90\x00")


def receive(sock, size):
    data = b""
    while len(data) < size:
        part = sock.recv(size - len(data))
        if not part:
            raise ConnectionError("vpcd closed the connection")
        data += part
    return data


def main():
    card = Card(load(sys.argv[1]))
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 35963
    while True:
        try:
            sock = socket.create_connection(("127.0.0.1", port))
        except OSError:
            time.sleep(0.5)                       # pcscd has not loaded vpcd yet
            continue
        print("card in the reader on port", port, flush=True)
        try:
            while True:
                (length,) = struct.unpack(">H", receive(sock, 2))
                message = receive(sock, length)
                if length == 1:
                    if message[0] in (0, 1, 2):
                        card.reset()
                    elif message[0] == 4:
                        sock.sendall(struct.pack(">H", len(ATR)) + ATR)
                    continue
                reply = card.answer(message)
                sock.sendall(struct.pack(">H", len(reply)) + reply)
        except (ConnectionError, OSError):
            sock.close()
            time.sleep(0.5)


if __name__ == "__main__":
    main()
