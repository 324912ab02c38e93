"""Stands for the update server: update_server.py PORT DIR serves it on 127.0.0.1.

GET /{platform}/{channel}/latest.json describes the highest QualeNia-<v>.sh in
DIR/{channel}/{platform}/ (its SHA-256 and URL, a QualeNia-<v>.zip of that version when present,
and min_supported_version from the file of that name, else 0.0.0); 404 when there is none.
GET /{platform}/{channel}/<file> serves the file itself.
"""
import hashlib
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, ROOT = int(sys.argv[1]), sys.argv[2]
INSTALLER = re.compile(r"QualeNia-(\d+(?:\.\d+)*)\.sh")


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def latest(folder, url):
    names = [n for n in os.listdir(folder) if INSTALLER.fullmatch(n)] if os.path.isdir(folder) else []
    if not names:
        return None
    name = max(names, key=lambda n: tuple(map(int, INSTALLER.fullmatch(n)[1].split("."))))
    version = INSTALLER.fullmatch(name)[1]
    minimum = os.path.join(folder, "min_supported_version")
    answer = {
        "latest_version": version,
        "min_supported_version": open(minimum).read().strip() if os.path.isfile(minimum) else "0.0.0",
        "download_url": url + name,
        "sha256": sha256(os.path.join(folder, name)),
    }
    zip_name = f"QualeNia-{version}.zip"
    if os.path.isfile(os.path.join(folder, zip_name)):
        answer["zip_url"] = url + zip_name
        answer["zip_sha256"] = sha256(os.path.join(folder, zip_name))
    return answer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if len(parts) != 3 or any(p in ("", ".", "..") for p in parts):
            self.send_error(404)
            return
        platform, channel, name = parts
        folder = os.path.join(ROOT, channel, platform)
        if name == "latest.json":
            answer = latest(folder, f"http://127.0.0.1:{PORT}/{platform}/{channel}/")
            body = json.dumps(answer).encode() if answer else None
        else:
            path = os.path.join(folder, name)
            body = open(path, "rb").read() if os.path.isfile(path) else None
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        # Quiet, so the front end's screen stays readable.
        pass


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
