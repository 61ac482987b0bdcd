#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API server (used by TelegramBotService through Telegram.Bot).

A local HTTP server with only the calls the bot makes: getMe, getUpdates, sendMessage and
sendDocument, sent as POST /bot<token>/<method> with a JSON or multipart/form-data body. It hands
the bot the updates a test queues and records what the bot sends. The program is pointed at it by
the setting Telegram:ApiBaseUrl; any token is accepted.

Test control, on the same server:
    POST /test/updates  {"chat_id": 42, "text": "/start"}  queues a text message from that chat
    GET  /test/sent     what the bot sent, in order: [{"method": "sendMessage", "chat_id": 42, ...}]

    python3 stubs/telegram-bot-api/server.py [port]     (port 0 or none: a free port)
It prints "READY http://127.0.0.1:<port>" once it listens.
"""
import email.parser
import email.policy
import json
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

updates = []
sent = []
changed = threading.Condition()
BOT = {"id": 1000001, "is_bot": True, "first_name": "ZalvoFen stand-in", "username": "zalvofen_standin_bot"}


def chat_id(value):
    return int(value) if str(value).lstrip("-").isdigit() else value


def message(chat, text=None, **extra):
    result = {"message_id": len(sent) + 1, "date": int(time.time()), "chat": {"id": chat_id(chat), "type": "private"}}
    if text is not None:
        result["text"] = text
    result.update(extra)
    return result


class Handler(BaseHTTPRequestHandler):
    # Persistent connections, as the real server keeps them; every reply carries its length.
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def params(self):
        url = urlsplit(self.path)
        fields = dict(parse_qsl(url.query))
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                body += self.rfile.read(size + 2)[:size]
                if size == 0:
                    break
        kind = self.headers.get("Content-Type", "")
        if kind.startswith("application/json") and body:
            fields.update(json.loads(body))
        elif kind.startswith("multipart/form-data"):
            head = ("Content-Type: %s\r\n\r\n" % kind).encode("ascii")
            for part in email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body).iter_parts():
                name = part.get_param("name", header="content-disposition")
                content = part.get_payload(decode=True) or b""
                if part.get_filename():
                    fields[name] = {"file_name": part.get_filename(), "size": len(content)}
                else:
                    fields[name] = content.decode("utf-8")
        elif body:
            fields.update(parse_qsl(body.decode("utf-8")))
        return url.path, fields

    def do_GET(self):
        self.do_POST()

    def do_POST(self):
        path, fields = self.params()
        if path == "/test/updates":
            with changed:
                update_id = len(updates) + 1
                updates.append({"update_id": update_id, "message": {
                    "message_id": 10000 + update_id, "date": int(time.time()),
                    "chat": {"id": chat_id(fields["chat_id"]), "type": "private"},
                    "from": {"id": chat_id(fields["chat_id"]), "is_bot": False, "first_name": "Owner"},
                    "text": fields["text"]}})
                changed.notify_all()
            return self.reply(200, {"update_id": update_id})
        if path == "/test/sent":
            with changed:
                return self.reply(200, list(sent))

        parts = path.strip("/").split("/")
        method = parts[1] if len(parts) == 2 and parts[0].startswith("bot") else ""
        if method == "getMe":
            return self.reply(200, {"ok": True, "result": BOT})
        if method == "getUpdates":
            offset = int(fields.get("offset") or 0)
            deadline = time.time() + min(int(fields.get("timeout") or 0), 10)
            with changed:
                while True:
                    pending = [u for u in updates if u["update_id"] >= offset]
                    left = deadline - time.time()
                    if pending or left <= 0:
                        break
                    changed.wait(left)
            return self.reply(200, {"ok": True, "result": pending[: int(fields.get("limit") or 100)]})
        if method in ("sendMessage", "sendDocument"):
            with changed:
                sent.append(dict(fields, method=method, chat_id=chat_id(fields["chat_id"])))
                if method == "sendMessage":
                    result = message(fields["chat_id"], fields["text"])
                else:
                    document = fields["document"]
                    result = message(fields["chat_id"], caption=fields.get("caption", ""), document={
                        "file_id": "doc%d" % len(sent), "file_unique_id": "doc%d" % len(sent),
                        "file_name": document.get("file_name") if isinstance(document, dict) else str(document)})
                changed.notify_all()
            return self.reply(200, {"ok": True, "result": result})
        return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found: method not found"})


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
server.daemon_threads = True
print("READY http://127.0.0.1:%d" % server.server_address[1], flush=True)
server.serve_forever()
