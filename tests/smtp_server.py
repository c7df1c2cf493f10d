# SMTP server for the sendMail tests: Debian's aiosmtpd with STARTTLS and one login.
# Usage: /usr/bin/python3 smtp_server.py PORT CERT KEY LOGIN PASSWORD MAILBOX
# Prints one line when it listens; each message received is appended to MAILBOX.
import ssl
import sys
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, cert, key, login, password, mailbox = sys.argv[1:7]


class Handler:
    async def handle_DATA(self, server, session, envelope):
        with open(mailbox, "ab") as f:
            f.write(envelope.original_content + b"\n")
        return "250 OK"


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login == login.encode() and auth_data.password == password.encode()
    return AuthResult(success=ok, handled=False)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
# Mono's SmtpClient offers only TLS 1.0 in STARTTLS
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")

controller = Controller(Handler(), hostname="127.0.0.1", port=int(port), tls_context=context,
                        require_starttls=True, authenticator=authenticator, auth_require_tls=True)
controller.start()
print("Listening on 127.0.0.1:" + port, flush=True)
while True:
    time.sleep(60)
