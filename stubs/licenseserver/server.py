#!/usr/bin/env python3
"""Stand-in for the licence site (Licensing/LicenseServerClient.cs), for testing the panel on this
machine only. It is NOT the real licence server and it never issues a token: activate, check and
deactivate are always refused with {"ok": false, "error": ..., "message": ...}, so the panel stays
in the Community edition. ping.php calls (UsageReporter) are appended to <data>/pings.log.

Run:  python3 stubs/licenseserver/server.py --port 8601 [--data DIR]
Then in the panel: PUT /api/license/server {"url": "http://127.0.0.1:8601"} (a base path such as
http://127.0.0.1:8601/panel works too: only the end of the path is matched).
"""
import argparse
import json
import os
import sys
import tempfile
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# Refusals by route: (HTTP status, error code, message shown by the panel).
REFUSALS = {
    "/api/activate.php": (403, "unknown_key",
                          "Clé inconnue : ce site de licences de test n'active aucune licence. "
                          "Le panneau reste en édition Community."),
    "/api/check.php": (403, "license_invalid",
                       "Ce site de licences de test ne reconnaît aucune licence : "
                       "le panneau repasse en édition Community."),
    "/api/deactivate.php": (404, "not_activated",
                            "Cette clé n'est activée sur aucune machine de ce site de licences de test."),
}
PING = "/api/ping.php"


def mask(key):
    """Only the first and last groups of a key go to the log."""
    if not isinstance(key, str) or len(key) < 9:
        return "?"
    return key[:4] + "-…-" + key[-4:]


class Handler(BaseHTTPRequestHandler):
    server_version = "LicenceStandIn/1"
    pings_file = ""

    def log_message(self, fmt, *args):
        print("%s %s" % (self.log_date_time_string(), fmt % args), flush=True)

    def reply(self, status, payload):
        body = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        # HTTP/1.0: the connection closes after this reply; say so, or the client reuses it.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length > 0 else b""
        try:
            data = json.loads(raw.decode("utf-8"))
        except (UnicodeDecodeError, json.JSONDecodeError):
            return None
        return data if isinstance(data, dict) else None

    def route(self):
        # The panel appends "api/xxx.php" to the configured base, which may carry a path.
        path = self.path.split("?", 1)[0]
        for name in list(REFUSALS) + [PING]:
            if path.endswith(name):
                return name
        return None

    def do_POST(self):
        name = self.route()
        if name is None:
            self.reply(404, {"ok": False, "error": "not_found", "message": "Adresse inconnue sur ce site de licences de test."})
            return
        body = self.read_json()
        if body is None:
            self.reply(400, {"ok": False, "error": "bad_request",
                             "message": "Requête illisible : le site attend un objet JSON."})
            return
        if name == PING:
            self.record_ping(body)
            return
        print("  %s key=%s machine=%s hostname=%s version=%s -> refused" % (
            name, mask(body.get("key")), body.get("machine"), body.get("hostname"), body.get("version")), flush=True)
        status, error, message = REFUSALS[name]
        self.reply(status, {"ok": False, "error": error, "message": message})

    def record_ping(self, body):
        # UsageReporter sends machine, version, edition, instances; only the HTTP status is read.
        entry = {
            "received_at": datetime.now(timezone.utc).isoformat(),
            "machine": body.get("machine"),
            "version": body.get("version"),
            "edition": body.get("edition"),
            "instances": body.get("instances"),
        }
        with open(self.pings_file, "a", encoding="utf-8") as f:
            f.write(json.dumps(entry, ensure_ascii=False) + "\n")
        print("  ping recorded: %s" % json.dumps(entry, ensure_ascii=False), flush=True)
        self.reply(200, {"ok": True})

    def do_GET(self):
        self.reply(405, {"ok": False, "error": "method_not_allowed", "message": "Ce site n'accepte que POST."})


def main():
    parser = argparse.ArgumentParser(description="Licence site stand-in (always refuses, records pings).")
    parser.add_argument("--port", type=int, default=8601)
    parser.add_argument("--data", help="folder for pings.log (default: a new temporary folder)")
    args = parser.parse_args()

    data = args.data or tempfile.mkdtemp(prefix="licenseserver-")
    os.makedirs(data, exist_ok=True)
    Handler.pings_file = os.path.join(data, "pings.log")

    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Licence stand-in on http://127.0.0.1:%d (refuses every key), pings -> %s"
          % (args.port, Handler.pings_file), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
