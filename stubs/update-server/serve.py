#!/usr/bin/env python3
"""Stand-in for the Lorledor Icon update server: answers GET /version with the newest version as plain text.

Usage: python3 stubs/update-server/serve.py [--port 8771] [--version 1.0.0]
The program asks the address in src/App.config's UpdateUrl setting (http://localhost:8771/version).
"""
import argparse
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8771)
parser.add_argument("--version", default="1.0.0")
options = parser.parse_args()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/version":
            self.send_error(404)
            return
        body = options.version.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("localhost", options.port), Handler).serve_forever()
