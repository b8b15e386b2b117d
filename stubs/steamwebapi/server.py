#!/usr/bin/env python3
"""Stand-in for the public Steam Web API's Workshop calls (the panel's SteamWorkshopApi), for
testing the panel on this machine only. It is NOT Steam: it answers from items.json beside this
script (DayZ, app 221100), in the public API's response shapes:

  POST /ISteamRemoteStorage/GetPublishedFileDetails/v1/  form: itemcount, publishedfileids[0..]
       -> {"response": {"result": 1, "resultcount": n, "publishedfiledetails": [...]}}
  POST /ISteamRemoteStorage/GetCollectionDetails/v1/     form: collectioncount, publishedfileids[0..]
       -> {"response": {"result": 1, "resultcount": n, "collectiondetails": [
              {"publishedfileid": "...", "result": 1, "children": [{"publishedfileid": "...", "sortorder": 1, "filetype": 0}]}]}}

An unknown id answers {"publishedfileid": "...", "result": 9}; a known item that is not a collection
answers result 1 without "children". The "key" and "format" fields are accepted and ignored.

Run:  python3 stubs/steamwebapi/server.py --port 8603 [--items FILE]
Then start the panel with --Steam:WebApiUrl=http://127.0.0.1:8603
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
APP_ID = 221100
DETAILS = "/ISteamRemoteStorage/GetPublishedFileDetails/v1/"
COLLECTION = "/ISteamRemoteStorage/GetCollectionDetails/v1/"

# Fields of a published file that items.json does not have to repeat.
DEFAULTS = {
    "creator": "76561190000000000",
    "creator_app_id": APP_ID,
    "consumer_app_id": APP_ID,
    "filename": "",
    "file_url": "",
    "visibility": 0,
    "banned": 0,
    "ban_reason": "",
    "subscriptions": 0,
    "favorited": 0,
    "lifetime_subscriptions": 0,
    "lifetime_favorited": 0,
    "views": 0,
}


class Handler(BaseHTTPRequestHandler):
    server_version = "SteamWebApiStandIn/1"
    items = {}

    def log_message(self, fmt, *args):
        print("%s %s" % (self.log_date_time_string(), fmt % args), flush=True)

    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        # HTTP/1.0: the connection closes after this reply; say so, or the client reuses it.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def bad_request(self, text):
        self.send(400, ("<html><head><title>Bad Request</title></head><body><h1>Bad Request</h1>%s</body></html>"
                        % text).encode("utf-8"), "text/html; charset=UTF-8")

    def form(self):
        """Fields from the query string and the url-encoded body, as the real API takes either."""
        path, _, query = self.path.partition("?")
        fields = {k: v[-1] for k, v in parse_qs(query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        if length > 0:
            body = self.rfile.read(length).decode("utf-8", "replace")
            fields.update({k: v[-1] for k, v in parse_qs(body).items()})
        return path, fields

    def ids(self, fields, count_name):
        """The ids publishedfileids[0..count-1], or an error text."""
        try:
            count = int(fields[count_name])
        except (KeyError, ValueError):
            return None, "Required parameter '%s' is missing" % count_name
        ids = []
        for i in range(count):
            value = fields.get("publishedfileids[%d]" % i, "").strip()
            if not value.isdigit():
                return None, "Required parameter 'publishedfileids[%d]' is missing" % i
            ids.append(str(int(value)))
        return ids, None

    def do_POST(self):
        path, fields = self.form()
        if path == DETAILS:
            ids, error = self.ids(fields, "itemcount")
            if error:
                self.bad_request(error)
                return
            print("  details for %s" % ", ".join(ids), flush=True)
            self.answer("publishedfiledetails", [self.details(i) for i in ids])
        elif path == COLLECTION:
            ids, error = self.ids(fields, "collectioncount")
            if error:
                self.bad_request(error)
                return
            print("  collections for %s" % ", ".join(ids), flush=True)
            self.answer("collectiondetails", [self.collection(i) for i in ids])
        else:
            self.send(404, b"<html><body><h1>Not Found</h1></body></html>", "text/html; charset=UTF-8")

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path in (DETAILS, COLLECTION):
            self.send(405, b"<html><body><h1>Method Not Allowed</h1>This API must be called with a HTTP POST request</body></html>",
                      "text/html; charset=UTF-8")
        else:
            self.send(404, b"<html><body><h1>Not Found</h1></body></html>", "text/html; charset=UTF-8")

    def answer(self, name, entries):
        payload = {"response": {"result": 1, "resultcount": len(entries), name: entries}}
        self.send(200, json.dumps(payload, ensure_ascii=False).encode("utf-8"), "application/json; charset=UTF-8")

    def details(self, file_id):
        item = self.items.get(file_id)
        if item is None:
            return {"publishedfileid": file_id, "result": 9}
        entry = {"publishedfileid": file_id, "result": 1}
        entry.update(DEFAULTS)
        entry.update({k: v for k, v in item.items() if k not in ("publishedfileid", "children")})
        entry.setdefault("tags", [{"tag": "Collection" if "children" in item else "Mod"}])
        return entry

    def collection(self, file_id):
        item = self.items.get(file_id)
        if item is None:
            return {"publishedfileid": file_id, "result": 9}
        entry = {"publishedfileid": file_id, "result": 1}
        if "children" in item:
            entry["children"] = [{"publishedfileid": str(c), "sortorder": n, "filetype": 0}
                                 for n, c in enumerate(item["children"], start=1)]
        return entry


def main():
    parser = argparse.ArgumentParser(description="Steam Web API stand-in (Workshop details and collections).")
    parser.add_argument("--port", type=int, default=8603)
    parser.add_argument("--items", default=os.path.join(HERE, "items.json"), help="Workshop data file")
    args = parser.parse_args()

    with open(args.items, encoding="utf-8") as f:
        Handler.items = {str(i["publishedfileid"]): i for i in json.load(f)["items"]}
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Steam Web API stand-in on http://127.0.0.1:%d (%d items from %s)"
          % (args.port, len(Handler.items), args.items), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
