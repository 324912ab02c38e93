"""Stands for the Lemon Squeezy License API: license_server.py PORT serves it on 127.0.0.1.

It refuses every key: activate, validate and deactivate answer 400 with {"<field>": false,
"error": ...}, and so does a request without license_key.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

# The field each call answers no with.
ANSWER_FIELDS = {
    "/v1/licenses/activate": "activated",
    "/v1/licenses/validate": "valid",
    "/v1/licenses/deactivate": "deactivated",
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        field = ANSWER_FIELDS.get(self.path)
        if field is None:
            self.send_error(404)
            return
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        error = "license_key not found." if form.get("license_key") else "The license key field is required."
        body = json.dumps({field: False, "error": error}).encode()
        self.send_response(400)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        # Quiet, so the front end's screen stays readable.
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
