"""Stand-in for the buzzer server that Dialog1.NetworkBeep calls: a small HTTP server on
127.0.0.1 and the port given on its command line, that answers 200 to each GET and prints the
request's path and query, a line each.

    python3 stubs/buzzer_server.py 8080
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        print(self.path, flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
