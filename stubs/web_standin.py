#!/usr/bin/env python3
"""STAND-IN for the program's web servers, which can't be reached from these machines.

- Licence server (setting LicenseServerUrl, .../licence/): answers every activation and heartbeat
  with a refusal and its reason. It never grants a licence.
- Live server (setting LiveServerUrl): POST api/update.php with an X-Drag-Token header keeps the
  posted race state per slug and answers OK (no token: refused); GET secretariat/?slug=... shows
  the last state of that slug.
- Update server (setting UpdateServerUrl): GET downloads/app-update.json serves the manifest file
  given with --manifest (LatestVersion, MsiUrl); without that file there is none (404).
- Help (setting HelpUrl): GET help.html serves the program's own help page, src/Help.html.

Start: python3 stubs/web_standin.py --port 8765 [--manifest FILE]
"""
import argparse
import html
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LIVE_STATES = {}
HELP_PAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Help.html")
REFUSAL = "Licence refusee: ce serveur de licence de remplacement n'accorde aucune licence."


class Handler(BaseHTTPRequestHandler):
    manifest = None

    def answer(self, status, body, content_type="application/json; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        path = urlparse(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path in ("/licence/activate", "/licence/heartbeat"):
            self.answer(403, json.dumps({"ok": False, "error": REFUSAL}))
        elif path == "/api/update.php":
            if not (self.headers.get("X-Drag-Token") or "").strip():
                self.answer(401, json.dumps({"ok": False, "error": "X-Drag-Token manquant"}))
                return
            try:
                state = json.loads(body.decode("utf-8"))
            except ValueError:
                self.answer(400, json.dumps({"ok": False, "error": "JSON invalide"}))
                return
            LIVE_STATES[str(state.get("slug", ""))] = state
            self.answer(200, json.dumps({"ok": True}))
        else:
            self.answer(404, json.dumps({"ok": False, "error": "introuvable"}))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/secretariat/":
            slug = parse_qs(url.query).get("slug", [""])[0]
            state = LIVE_STATES.get(slug)
            text = json.dumps(state, indent=2, ensure_ascii=False) if state else "Aucune donnee live pour ce slug."
            self.answer(200, "<html><body><h1>Secretariat %s</h1><pre>%s</pre></body></html>"
                        % (html.escape(slug), html.escape(text)), "text/html; charset=utf-8")
        elif url.path == "/downloads/app-update.json" and self.manifest and os.path.isfile(self.manifest):
            with open(self.manifest, encoding="utf-8") as manifest:
                self.answer(200, manifest.read())
        elif url.path == "/help.html":
            with open(HELP_PAGE, encoding="utf-8") as page:
                self.answer(200, page.read(), "text/html; charset=utf-8")
        else:
            self.answer(404, json.dumps({"ok": False, "error": "introuvable"}))

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--manifest", help="update manifest file served as downloads/app-update.json")
    args = parser.parse_args()
    Handler.manifest = args.manifest
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
