#!/usr/bin/env python3
"""Stand-in for the sync server that keeps each driver's card files.

An HTTP server on 127.0.0.1 with the endpoints that HgvApi calls, state in memory:
email sign-in (the start answer carries the code, as a test server's does), the session
(me, sign-out) and card upload (201 for a new file, 200 when the account has it already).

    python3 stubs/sync_server.py PORT
"""
import hashlib
import json
import random
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from threading import Lock

lock = Lock()
codes = {}       # email -> code waiting to be verified
sessions = {}    # token -> email
cards = {}       # email -> sha256 of each card file


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=None):
        data = json.dumps(body if body is not None else {}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def token(self):
        auth = self.headers.get("Authorization") or ""
        return auth[len("Bearer "):] if auth.startswith("Bearer ") else None

    def account(self):
        with lock:
            return sessions.get(self.token())

    def do_GET(self):
        if self.path != "/v1/me":
            return self.send(404, {"error": "Not found."})
        email = self.account()
        if email is None:
            return self.send(401, {"error": "Please sign in again."})
        self.send(200, {"email": email})

    def do_POST(self):
        data = self.body()
        if self.path == "/v1/auth/email/start":
            email = str(json.loads(data or b"{}").get("email") or "")
            if "@" not in email:
                return self.send(400, {"error": "That is not an email address."})
            with lock:
                codes[email] = "%06d" % random.randrange(1000000)
                return self.send(200, {"code": codes[email]})
        if self.path == "/v1/auth/email/verify":
            request = json.loads(data or b"{}")
            email = str(request.get("email") or "")
            with lock:
                if codes.get(email) is None or codes[email] != request.get("code"):
                    return self.send(401, {"error": "That code is wrong or has expired."})
                del codes[email]
                token = secrets.token_urlsafe(24)
                sessions[token] = email
            return self.send(200, {"token": token, "account": {"email": email}})
        if self.path not in ("/v1/auth/sign-out", "/v1/cards"):
            return self.send(404, {"error": "Not found."})
        email = self.account()
        if email is None:
            return self.send(401, {"error": "Please sign in again."})
        if self.path == "/v1/auth/sign-out":
            with lock:
                sessions.pop(self.token(), None)
            return self.send(200)
        digest = hashlib.sha256(data).hexdigest()
        with lock:
            known = cards.setdefault(email, set())
            new = digest not in known
            known.add(digest)
        self.send(201 if new else 200, {"file": self.headers.get("X-File-Name")})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("sync server on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
