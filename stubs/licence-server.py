"""Stands in for the licence server: on 127.0.0.1, at the port given as its argument, it refuses every
request with 403. Always: no key, setting or date gets a token from it."""
import http.server
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        # The body is read first, so the client sees the answer rather than a reset connection.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_GET = do_POST = do_PUT = refuse


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
