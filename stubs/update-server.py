#!/usr/bin/env python3
"""Stand-in for the ValdeToer ONE update server (main.php and the files it lists), so that
DOneUpdater can run here. Serves RELEASE_DIR on 127.0.0.1:PORT until Ctrl+C:
    python3 stubs/update-server.py RELEASE_DIR LATEST_VERSION PORT
GET /main.php?...&version=V&type=T lists every file under RELEASE_DIR/T/ when V is lower than
LATEST_VERSION, then OK; GET /T/PATH sends that file."""
import hashlib, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

release, latest, port = os.path.abspath(sys.argv[1]), sys.argv[2], int(sys.argv[3])


def numbers(version):
    parts = [int(part) for part in version.split(".")]
    return parts + [0] * (4 - len(parts))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/main.php":
            query = parse_qs(url.query)
            lines = []
            if numbers(query["version"][0]) < numbers(latest):
                arch = query["type"][0]
                folder = os.path.join(release, arch)
                for root, _, names in os.walk(folder):
                    for name in sorted(names):
                        path = os.path.join(root, name)
                        relative = os.path.relpath(path, folder).replace(os.sep, "/")
                        with open(path, "rb") as f:
                            digest = hashlib.sha256(f.read()).hexdigest()
                        address = f"http://{self.headers['Host']}/{quote(arch)}/{quote(relative)}"
                        lines.append(f"{relative}\t{digest}\t{address}\n")
            return self.answer("".join(lines) + "OK")
        path = os.path.normpath(os.path.join(release, unquote(url.path).lstrip("/")))
        if not path.startswith(release + os.sep) or not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            self.answer(f.read())

    def answer(self, body):
        body = body.encode() if isinstance(body, str) else body
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


try:
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
except KeyboardInterrupt:
    pass
