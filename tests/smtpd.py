# SMTP server for the tests: PLAIN_PORT offers STARTTLS, SSL_PORT is encrypted from the start,
# and both take any login. Each message is kept in DIR as a .eml file, headed by X-Login (the
# login seen, or none) and X-Encrypted. Runs until its standard input closes.
# Usage: /usr/bin/python3 smtpd.py DIR PLAIN_PORT SSL_PORT
import os, ssl, subprocess, sys, uuid
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

folder, plain_port, ssl_port = sys.argv[1], int(sys.argv[2]), int(sys.argv[3])
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                "-subj", "/CN=localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(cert, key)


class Handler:
    async def handle_DATA(self, server, session, envelope):
        login = session.auth_data
        login = "none" if login is None else login.login.decode() + "/" + login.password.decode()
        encrypted = server.transport.get_extra_info("ssl_object") is not None
        head = f"X-Login: {login}\r\nX-Encrypted: {encrypted}\r\n".encode()
        with open(os.path.join(folder, uuid.uuid4().hex + ".eml"), "wb") as f:
            f.write(head + envelope.original_content)
        return "250 OK"


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=True, auth_data=auth_data)


servers = [Controller(Handler(), hostname="127.0.0.1", port=plain_port, tls_context=context,
                      authenticator=authenticator, auth_require_tls=False),
           Controller(Handler(), hostname="127.0.0.1", port=ssl_port, ssl_context=context,
                      authenticator=authenticator, auth_require_tls=False)]
for server in servers:
    server.start()
print("ready", flush=True)
sys.stdin.read()
for server in servers:
    server.stop()
