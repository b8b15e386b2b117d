#!/usr/bin/env python3
"""Stand-in for the update site (Updates/UpdateClient.cs), for testing the panel on this machine
only. It is NOT the real update server and holds no publisher key: the sample manifest's signature
is deliberately invalid, so the panel must refuse the update ("signature invalide").

Serves from --dir (default: the files/ folder beside this script):
  GET /update.php        -> manifest.json       (an update announced, unsigned)
  GET /none/update.php   -> manifest-none.json  ({"schema": 1, "available": false})
  GET /files/<name>      -> the file <name> from --dir (the installer the manifest names)
A relative "url" in a manifest is sent as http://<Host>/files/<url>, so the files work on any port.

Run:  python3 stubs/updateserver/server.py --port 8602 [--dir DIR]
Then in the panel: PUT /api/update/settings {"mode": "notify", "url": "http://127.0.0.1:8602/update.php"}
"""
import argparse
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
MANIFESTS = {"/update.php": "manifest.json", "/none/update.php": "manifest-none.json"}


class Handler(BaseHTTPRequestHandler):
    server_version = "UpdateStandIn/1"
    folder = ""

    def log_message(self, fmt, *args):
        print("%s %s" % (self.log_date_time_string(), fmt % args), flush=True)

    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        # HTTP/1.0: the connection closes after this reply; say so, or the client reuses it.
        self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def not_found(self):
        self.send(404, b"Not found\n", "text/plain; charset=utf-8")

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path in MANIFESTS:
            self.manifest(os.path.join(self.folder, MANIFESTS[path]))
        elif path.startswith("/files/"):
            name = path[len("/files/"):]
            # One file name of the folder, nothing below or above it.
            if not name or "/" in name or "\\" in name or name.startswith("."):
                self.not_found()
                return
            full = os.path.join(self.folder, name)
            if not os.path.isfile(full):
                self.not_found()
                return
            with open(full, "rb") as f:
                self.send(200, f.read(), "application/octet-stream")
        else:
            self.not_found()

    do_HEAD = do_GET

    def manifest(self, file):
        if not os.path.isfile(file):
            self.not_found()
            return
        with open(file, "rb") as f:
            data = json.load(f)
        url = data.get("url")
        if isinstance(url, str) and url and "://" not in url:
            host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_address[1]
            data["url"] = "http://%s/files/%s" % (host, url)
        self.send(200, json.dumps(data, ensure_ascii=False, indent=2).encode("utf-8"),
                  "application/json; charset=utf-8")


def check_manifest(folder):
    """Warns when manifest.json names a file whose size or SHA-256 does not match it."""
    file = os.path.join(folder, "manifest.json")
    if not os.path.isfile(file):
        return
    with open(file, "rb") as f:
        data = json.load(f)
    url = data.get("url")
    if not isinstance(url, str) or "://" in url:
        return
    target = os.path.join(folder, url)
    if not os.path.isfile(target):
        print("warning: manifest.json names %s, which is not in %s" % (url, folder), flush=True)
        return
    with open(target, "rb") as f:
        content = f.read()
    if len(content) != data.get("size") or hashlib.sha256(content).hexdigest() != str(data.get("sha256")).lower():
        print("warning: size/sha256 in manifest.json do not match %s (size %d, sha256 %s)"
              % (url, len(content), hashlib.sha256(content).hexdigest()), flush=True)


def main():
    parser = argparse.ArgumentParser(description="Update site stand-in (unsigned sample manifest).")
    parser.add_argument("--port", type=int, default=8602)
    parser.add_argument("--dir", default=os.path.join(HERE, "files"), help="folder with the manifests and files")
    args = parser.parse_args()

    Handler.folder = os.path.abspath(args.dir)
    check_manifest(Handler.folder)
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Update stand-in on http://127.0.0.1:%d/update.php (and /none/update.php), files from %s"
          % (args.port, Handler.folder), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
