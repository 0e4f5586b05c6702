# Stand-in for the launcher's update and download servers, which can't be had here.
# Usage: python3 stubs/download_server.py FOLDER PORT
# Serves the files under FOLDER on 127.0.0.1:PORT. The launcher writes a cache-busting part
# straight after each path, so a GET is answered with the file whose path, relative to FOLDER,
# is the longest one that the request's path begins with; 404 when there is none.
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

folder = os.path.abspath(sys.argv[1])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        names = []
        for root, _, files in os.walk(folder):
            names += [os.path.relpath(os.path.join(root, f), folder).replace(os.sep, "/") for f in files]
        matches = [n for n in names if path.startswith(n)]
        if not matches:
            self.send_error(404)
            return
        with open(os.path.join(folder, max(matches, key=len)), "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
