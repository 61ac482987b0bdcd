#!/usr/bin/env python3
"""Stand-in for the outside AI service that the AI analytics chat asks (ProcessAiChatQueryHandler).

It speaks the one call the program makes, a Gemini-style generateContent:
  POST <any path>:generateContent, header x-goog-api-key, body {"contents":[{"parts":[{"text":...}]}]}
and answers {"candidates":[{"content":{"parts":[{"text":...}]}}]} when the question asks to convert a
weight from one karat to another, worked out from the karats (purity is karat/24). Any other question
gets no candidate, which the program takes as "no answer" (the screen then falls back to its local
screen assistant). A request without a key is refused with 403.

Run:  python3 stubs/ai-service/server.py [port]        (default port 8765)
Point the program at it with the setting
  AiService:Url = http://127.0.0.1:8765/v1beta/models/stub:generateContent
and a Gemini key saved in the settings screen (any non-empty text).
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def karat_answer(question):
    """'كم يساوي 10 غرام عيار 18 بعيار 21' -> the weight at the second karat, by purity."""
    weight = re.search(r"(\d+(?:\.\d+)?)\s*(?:غرام|غ|جرام)", question)
    karats = [int(k) for k in re.findall(r"عيار\s*(\d{1,2})", question) if 0 < int(k) <= 24]
    if not weight or len(karats) < 2:
        return None
    grams = float(weight.group(1))
    converted = grams * karats[0] / karats[1]
    return f"{grams:g} غرام عيار {karats[0]} تعادل {converted:.3f} غرام عيار {karats[1]}."


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if not self.path.split("?")[0].endswith(":generateContent"):
            return self.reply(404, {"error": {"code": 404, "message": "not found"}})
        if not self.headers.get("x-goog-api-key"):
            return self.reply(403, {"error": {"code": 403, "message": "API key missing"}})
        try:
            body = json.loads(self.read_body() or b"{}")
            question = " ".join(p.get("text", "") for p in body["contents"][-1]["parts"])
        except (ValueError, KeyError, IndexError, TypeError):
            return self.reply(400, {"error": {"code": 400, "message": "bad request"}})
        text = karat_answer(question)
        candidates = [{"content": {"role": "model", "parts": [{"text": text}]}, "finishReason": "STOP"}] if text else []
        self.reply(200, {"candidates": candidates})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            if size == 0:
                self.rfile.readline()
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print(f"AI service stand-in on http://127.0.0.1:{port}", flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
