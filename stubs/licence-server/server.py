#!/usr/bin/env python3
"""Stand-in for the licence server that DravoVex's LicenseService asks (setting
LicenseSettings:ServerUrl in 004_ZalvoFenWpf/appsettings.json, default http://127.0.0.1:5080).

It answers the two calls the program makes and always refuses: no key is valid here.
  POST /api/licenses/activate  {"licenseKey": ..., "hardwareId": ...} -> 403 {"success": false, "message": ...}
  POST /api/licenses/verify    {"licenseKey": ..., "hardwareId": ...} -> 403 {"valid": false, "message": ...}
The trial needs no server: it runs on the program's machine.

Run:  python3 stubs/licence-server/server.py [port]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    "/api/licenses/activate": {"success": False, "message": "مفتاح التفعيل غير صالح."},
    "/api/licenses/verify": {"valid": False, "message": "الترخيص غير صالح."},
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        answer = REFUSALS.get(self.path.rstrip("/"))
        if answer is None:
            self.send_error(404)
            return
        body = json.dumps(answer, ensure_ascii=False).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
