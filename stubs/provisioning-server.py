#!/usr/bin/env python3
"""Small working replacement of the provisioning server that WireGuardManager posts to.

Usage: python3 stubs/provisioning-server.py [port]   (listens on 127.0.0.1, port 8088 when none is given)
POST /provision with a Bearer token and JSON {"public_key": ..., "device_name": ...} hands each new
device key the next free address 10.8.0.N/32 and a known key its address again.
"""
import json
import re
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KEY_PATTERN = re.compile(r"^[A-Za-z0-9+/]{43}=$")
SERVER_PRIVATE_KEY = subprocess.run(["wg", "genkey"], capture_output=True, text=True, check=True).stdout.strip()
SERVER_PUBLIC_KEY = subprocess.run(
    ["wg", "pubkey"], input=SERVER_PRIVATE_KEY + "\n", capture_output=True, text=True, check=True).stdout.strip()
addresses = {}


class ProvisioningHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/provision":
            return self.answer(404, {"error": "not found"})
        if not self.headers.get("Authorization", "").startswith("Bearer "):
            return self.answer(401, {"error": "bearer token required"})
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            public_key = request["public_key"]
        except (ValueError, KeyError, TypeError):
            public_key = None
        if not isinstance(public_key, str) or not KEY_PATTERN.match(public_key):
            return self.answer(400, {"error": "public_key is not a WireGuard key"})
        created = public_key not in addresses
        if created:
            addresses[public_key] = f"10.8.0.{len(addresses) + 2}/32"
        self.answer(200, {
            "address": addresses[public_key],
            "serverPublicKey": SERVER_PUBLIC_KEY,
            "endpoint": "127.0.0.1:51820",
            "dns": "10.8.0.1",
            "created": created,
        })

    def __getattr__(self, name):
        if name.startswith("do_"):
            return lambda: self.answer(404, {"error": "not found"})
        raise AttributeError(name)

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8088
    ThreadingHTTPServer(("127.0.0.1", port), ProvisioningHandler).serve_forever()
