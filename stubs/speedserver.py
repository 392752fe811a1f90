#!/usr/bin/env python3
"""Stand-in for the speed-test server, on 127.0.0.1: GET /__down?bytes=N answers N bytes,
POST /__up reads the body and drops it. Usage: speedserver.py PORT"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

BLOCK = bytes(65536)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/__down":
            return self.send_error(404)
        left = int(parse_qs(url.query).get("bytes", ["0"])[0])
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(left))
        self.end_headers()
        try:
            while left > 0:
                n = min(left, len(BLOCK))
                self.wfile.write(BLOCK[:n])
                left -= n
        except OSError:
            self.close_connection = True   # the client stopped reading at the end of its test

    def do_POST(self):
        if self.path != "/__up":
            return self.send_error(404)
        left = int(self.headers.get("Content-Length", "0"))
        try:
            while left > 0:
                chunk = self.rfile.read(min(left, 65536))
                if not chunk:
                    raise ConnectionResetError
                left -= len(chunk)
        except OSError:
            self.close_connection = True   # the client stopped sending at the end of its test
            return
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
