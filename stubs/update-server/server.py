#!/usr/bin/env python3
"""Stand-in for the update server that DravoVex's OtaUpdateService asks (setting
UpdateSettings:ServerUrl in 004_ZalvoFenWpf/appsettings.json, default http://127.0.0.1:5090).

It answers the two calls the program makes:
  GET /check_updates.php?product=dravovex  -> the JSON of update.json next to this file (OtaUpdateInfo:
      success, product_id, product_title, current_version, release_notes, download_url,
      file_size_bytes, file_size_formatted, has_file); the size fields and has_file are filled
      in from the package file when it exists.
  GET /download.php?product=dravovex       -> the package file named by "package" in update.json
      (relative to this folder), sent as an attachment; 404 when it is missing.
Edit update.json (a version above the program's, 1.7.6) and put a package beside it to offer an update.

Run:  python3 stubs/update-server/server.py [port]
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))


def load():
    with open(os.path.join(HERE, "update.json"), encoding="utf-8") as f:
        info = json.load(f)
    package = os.path.join(HERE, info.pop("package", ""))
    has_file = os.path.isfile(package)
    info["has_file"] = has_file
    if has_file:
        size = os.path.getsize(package)
        info["file_size_bytes"] = size
        info["file_size_formatted"] = f"{size / 1024 / 1024:.1f} MB"
    return info, package if has_file else None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urlsplit(self.path).path
        info, package = load()
        if path == "/check_updates.php":
            self.send(200, json.dumps(info, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")
        elif path == "/download.php" and package:
            with open(package, "rb") as f:
                body = f.read()
            self.send(200, body, "application/octet-stream",
                      {"Content-Disposition": f'attachment; filename="{os.path.basename(package)}"'})
        else:
            self.send_error(404)

    def send(self, status, body, content_type, headers=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5090
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
