"""Stand-in for the TRINITY PYTHON IA server that the launcher starts; the real one cannot be had here.
It serves only what the launcher uses: /api/status with the product code, and a plain page at /."""
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/status":
            body, kind = json.dumps({"product": "TRINITY_PYTHON_IA", "status": "ready"}), "application/json"
        elif self.path == "/":
            body, kind = "<!DOCTYPE html><html><head><title>TRINITY PYTHON IA</title></head><body><h1>TRINITY PYTHON IA</h1></body></html>", "text/html; charset=utf-8"
        else:
            self.send_error(404)
            return
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    # The launcher always passes both flags; this stand-in opens no browser in any case.
    parser = argparse.ArgumentParser()
    parser.add_argument("--window-lifecycle", action="store_true")
    parser.add_argument("--no-browser", action="store_true")
    parser.parse_args()
    HTTPServer(("127.0.0.1", 8765), Handler).serve_forever()
