#!/usr/bin/env python3
"""Stand-in for the radio-play archive's web pages (the Mediathek that WDRDroid reads), for tries and
tests on this machine: a static HTTPS file server on 127.0.0.1:8443 serving the folder site/ beside this
file. At start it makes a self-signed certificate for
localhost (cert.pem, key.pem beside this file) if none is there, and trusts it for Mono with
`cert-sync --user`."""
import functools
import http.server
import os
import ssl
import subprocess
import uuid

hier = os.path.dirname(os.path.abspath(__file__))
zertifikat = os.path.join(hier, 'cert.pem')
schluessel = os.path.join(hier, 'key.pem')

# Each certificate gets its own subject: cert-sync files certificates under the hash of the subject, and
# a new one under the hash of an older one leaves Mono's store without either.
if not os.path.exists(zertifikat):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365',
                    '-keyout', schluessel, '-out', zertifikat, '-subj', '/CN=localhost/OU=' + uuid.uuid4().hex,
                    '-addext', 'subjectAltName=DNS:localhost'], check=True, stderr=subprocess.DEVNULL)
subprocess.run(['cert-sync', '--user', zertifikat], check=True, stdout=subprocess.DEVNULL)

ordner = os.path.join(hier, 'site')
server = http.server.ThreadingHTTPServer(
    ('127.0.0.1', 8443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=ordner))
kontext = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
kontext.load_cert_chain(zertifikat, schluessel)
server.socket = kontext.wrap_socket(server.socket, server_side=True)
print('Mediathek-Stand-in: https://localhost:8443/ aus ' + ordner, flush=True)
server.serve_forever()
