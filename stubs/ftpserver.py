#!/usr/bin/python3
"""Stand-in FTP server for the tests and the example: Debian's pyftpdlib serving one folder,
read-only to anonymous users, on 127.0.0.1.

Stock pyftpdlib refuses SIZE in ASCII mode ("550 SIZE not allowed in ASCII mode"), and the
FtpWebRequest of Mono sends SIZE before it asks for binary mode, so this handler answers SIZE
in either mode. It prints the port it listens on, then serves until it is stopped.

Usage: /usr/bin/python3 ftpserver.py PORT FOLDER   (PORT 0 takes a free one)
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class SizeInAnyModeHandler(FTPHandler):
    def ftp_SIZE(self, path):
        current_type, self._current_type = self._current_type, 'i'
        try:
            return FTPHandler.ftp_SIZE(self, path)
        finally:
            self._current_type = current_type


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    authorizer = DummyAuthorizer()
    authorizer.add_anonymous(folder)
    SizeInAnyModeHandler.authorizer = authorizer
    server = FTPServer(('127.0.0.1', port), SizeInAnyModeHandler)
    print(server.address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
