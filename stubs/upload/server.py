#!/usr/bin/env python3
"""Stand-in for the provider's upload server that DirSync.UploadToDravotec posts to.

Usage: server.py PORT USER PASSWORD STORE_DIR
Listens on 127.0.0.1:PORT. POST /?type=rmx|m2f|f2m|m2s (or / for no type) with Basic credentials
USER:PASSWORD; anything else with the wrong credentials gets 401. A body sent as
application/x-gzip is unzipped. Each body is stored as STORE_DIR/TYPE/NNNN.txt (TYPE "none" for no
type), and the answer says how many bytes and lines were received.
"""
import base64
import gzip
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT, USER, PASSWORD, STORE = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
TYPES = ("rmx", "m2f", "f2m", "m2s")


class UploadHandler(BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        if status == 401:
            self.send_header("WWW-Authenticate", 'Basic realm="upload"')
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        expected = "Basic " + base64.b64encode(f"{USER}:{PASSWORD}".encode()).decode()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Authorization") != expected:
            self.answer(401, "unauthorized")
            return
        url = urlparse(self.path)
        kind = parse_qs(url.query).get("type", ["none"])[0]
        if url.path != "/" or (kind not in TYPES and kind != "none"):
            self.answer(404, "unknown upload type")
            return
        if self.headers.get("Content-Type", "").startswith("application/x-gzip"):
            try:
                body = gzip.decompress(body)
            except OSError as error:
                self.answer(400, f"bad gzip body: {error}")
                return
        folder = os.path.join(STORE, kind)
        os.makedirs(folder, exist_ok=True)
        number = len(os.listdir(folder)) + 1
        with open(os.path.join(folder, f"{number:04d}.txt"), "wb") as stored:
            stored.write(body)
        lines = body.count(b"\n")
        self.answer(200, f"OK type={kind} bytes={len(body)} lines={lines}")


if __name__ == "__main__":
    os.makedirs(STORE, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), UploadHandler).serve_forever()
