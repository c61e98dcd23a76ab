#!/usr/bin/env python3
"""Stand-in for the licence server that License.Library's APIClient talks to.

The real licence server cannot be had here. This stand-in listens on 127.0.0.1:<port> and refuses
every request (validate, activate, demo, register, heartbeat, usage) with HTTP 403 and a message.
It never answers 401, which would make the Manager delete a stored licence.
Usage: python3 license_server.py PORT   -> then LICENSE_API_URL=http://127.0.0.1:PORT/
"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        body = json.dumps({'IsSuccess': False, 'StatusCode': 403,
                           'Message': f'Lizenzserver (Stand-in) lehnt ab: {self.path}'}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print(f'refused {self.path}', flush=True)

    do_GET = do_POST

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', int(sys.argv[1])), Refuse).serve_forever()
