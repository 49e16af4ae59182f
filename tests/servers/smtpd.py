# aiosmtpd for the tests: SMTP with STARTTLS, SMTPS, and one listener that offers AUTH PLAIN only,
# all delivering into the maildir that Dovecot serves.
import signal, ssl, sys
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

run, user, password = sys.argv[1:4]

def authenticator(server, session, envelope, mechanism, auth_data):
    if isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password:
        return AuthResult(success=True)
    return AuthResult(success=False, handled=False)

context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(run + "/server.crt", run + "/server.key")
handler = Mailbox(run + "/Maildir")
common = dict(hostname="127.0.0.1", authenticator=authenticator, auth_require_tls=False)
controllers = [
    Controller(handler, port=10025, tls_context=context, **common),
    Controller(handler, port=10465, ssl_context=context, **common),
    Controller(handler, port=10587, auth_exclude_mechanism=["LOGIN"], **common),
]
for controller in controllers:
    controller.start()
print("smtpd ready", flush=True)
signal.sigwait([signal.SIGTERM, signal.SIGINT])
for controller in controllers:
    controller.stop()
