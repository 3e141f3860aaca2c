#!/usr/bin/python3
# Stand-in for the launcher's update server: serves one folder, laid out as the server's tree in
# the README, over HTTP (http.server) and, read-only, over FTP (pyftpdlib) on 127.0.0.1.
# Usage: update_server.py FOLDER HTTP_PORT FTP_PORT
import functools
import sys
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

folder, http_port, ftp_port = sys.argv[1], int(sys.argv[2]), int(sys.argv[3])

handler = functools.partial(SimpleHTTPRequestHandler, directory=folder)
http = ThreadingHTTPServer(("127.0.0.1", http_port), handler)
threading.Thread(target=http.serve_forever, daemon=True).start()

authorizer = DummyAuthorizer()
authorizer.add_user("FTP_USER_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", folder, perm="elr")
FTPHandler.authorizer = authorizer
FTPServer(("127.0.0.1", ftp_port), FTPHandler).serve_forever()
