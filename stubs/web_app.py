#!/usr/bin/env python3
"""Stand-in for the web app that NetDisTray accompanies: not the app, only a plain replacement for
the HTTP surface the tray program uses, so the tray can be run and tried without the app.

    python3 stubs/web_app.py [port] [state-file]    (defaults 3000 and stubs/state.json)

GET /api/status answers the state file, read afresh on every request, so editing it changes the
gauge and the theme live. POST /api/<command> prints the command and answers a line naming it;
POST /api/telemetry flips an on/off flag. GET /, /admin and /telemetry answer a page naming it.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 3000
STATE_FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "state.json")
COMMANDS = {"ping", "dns", "speed", "netinfo", "views", "restart"}
PAGES = {"/": "Tableau de bord", "/admin": "Administration", "/telemetry": "Télémétrie"}
telemetry_on = False


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, content_type, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/api/status":
            with open(STATE_FILE, encoding="utf-8") as f:
                state = json.load(f)
            self.answer(200, "application/json", json.dumps({"availability": state["availability"], "theme": state.get("theme")}))
        elif self.path in PAGES:
            name = PAGES[self.path]
            self.answer(200, "text/html", f"<!DOCTYPE html><html><head><title>{name}</title></head><body><h1>{name}</h1></body></html>")
        else:
            self.answer(404, "text/plain", "introuvable")

    def do_POST(self):
        global telemetry_on
        command = self.path[len("/api/"):] if self.path.startswith("/api/") else ""
        if command == "telemetry":
            telemetry_on = not telemetry_on
            print("telemetry", "on" if telemetry_on else "off", flush=True)
            self.answer(200, "text/plain", "Télémétrie activée" if telemetry_on else "Télémétrie désactivée")
        elif command in COMMANDS:
            print(command, flush=True)
            self.answer(200, "text/plain", f"Commande {command} exécutée")
        else:
            self.answer(404, "text/plain", "introuvable")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
