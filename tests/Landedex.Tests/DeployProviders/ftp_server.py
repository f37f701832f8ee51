# FTP (port 2121) and explicit FTPS (port 2990) server for the FTP deployment provider tests:
# python3 ftp_server.py <folder> <cert.pem>; user "landedex", password "landedex", writable <folder>.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

authorizer = DummyAuthorizer()
authorizer.add_user("landedex", "landedex", sys.argv[1], perm="elradfmwMT")

class Plain(FTPHandler):
    pass

class Tls(TLS_FTPHandler):
    pass

Plain.authorizer = Tls.authorizer = authorizer
Tls.certfile = sys.argv[2]
FTPServer(("127.0.0.1", 2990), Tls)  # both servers run on the one shared I/O loop
FTPServer(("127.0.0.1", 2121), Plain).serve_forever()
