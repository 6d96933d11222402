# Stand-in for the factory's FTP server, not part of the program: Debian's python3-pyftpdlib on
# 127.0.0.1, anonymous login with read and write rights on <folder>. Sessions start in binary
# mode, since Mono's FtpWebRequest asks for a file's SIZE without sending TYPE I.
# usage: /usr/bin/python3 stubs/ftp/ftpserver.py <port> <folder>
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    def on_connect(self):
        self._current_type = 'i'


Handler.authorizer = DummyAuthorizer()
Handler.authorizer.add_anonymous(sys.argv[2], perm='elradfmw')
FTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
