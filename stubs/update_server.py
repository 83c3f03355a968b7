#!/usr/bin/env python3
# Stand-in for the update server of Program.ver_path: serves the folder named on the command line
# over HTTP on 127.0.0.1, also to proxy-form requests (full URL in the request line), as Mono's
# WebClient sends them when http_proxy points here.
# Usage: python3 stubs/update_server.py FOLDER [PORT]   (PORT defaults to 8000)
import functools, sys, urllib.parse
from http.server import HTTPServer, SimpleHTTPRequestHandler


class Handler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[2]) if len(sys.argv) > 2 else 8000
server = HTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=sys.argv[1]))
print('serving %s on 127.0.0.1:%d' % (sys.argv[1], port), flush=True)
server.serve_forever()
