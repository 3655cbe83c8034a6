#!/usr/bin/env python3
"""Stand-in for the launcher's update server, reached as an HTTP proxy.

python3 stubs/update_server.py PORT FOLDER serves on 127.0.0.1:PORT the file of
FOLDER named by the last part of the request path, or 404 when there is none."""
import http.server, os, sys

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(sys.argv[2], self.path.rstrip('/').rsplit('/', 1)[-1])
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            data = f.read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
