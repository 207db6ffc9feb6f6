#!/usr/bin/env python3
"""Stand-in for the maker's update and feedback server (that server cannot be had here).

Listens on 127.0.0.1 on the given port:
  GET  /<name>  answers with the file <name> of the given folder (such as version.json), 404 when absent;
  POST /<any>   appends the JSON body, as one line, to the given file and answers 201; 400 for a body that is not JSON.

Usage: update_feedback_server.py PORT FOLDER FEEDBACK_FILE
Point the settings UpdateManifestUrl at http://127.0.0.1:PORT/version.json and FeedbackEndpointUrl at
http://127.0.0.1:PORT/feedback.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


def main():
    port, folder, feedback_file = int(sys.argv[1]), os.path.abspath(sys.argv[2]), sys.argv[3]

    class Handler(BaseHTTPRequestHandler):
        def _answer(self, code, body=b"", content_type="text/plain; charset=utf-8"):
            self.send_response(code)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            name = unquote(urlsplit(self.path).path).lstrip("/")
            path = os.path.abspath(os.path.join(folder, name))
            if not path.startswith(folder + os.sep) or not os.path.isfile(path):
                self._answer(404, b"not found")
                return
            with open(path, "rb") as f:
                data = f.read()
            kind = "application/json" if path.endswith(".json") else "application/octet-stream"
            self._answer(200, data, kind)

        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            try:
                value = json.loads(body.decode("utf-8"))
            except (UnicodeDecodeError, ValueError):
                self._answer(400, b"body is not JSON")
                return
            with open(feedback_file, "a", encoding="utf-8") as f:
                f.write(json.dumps(value, ensure_ascii=False) + "\n")
            self._answer(201, b'{"ok":true}', "application/json")

    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
