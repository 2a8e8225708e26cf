#!/usr/bin/env python3
"""Stand-in for the HTTPS update site that the launcher and UpdateWorker read.

A static file server over a folder laid out as the site is:
  <root>/<AppName>/version.txt                  main app path, then "Version|Description|IsCritical"
  <root>/<AppName>/<version>/manifest.txt       the release's manifest (Manifest.FromTxt's format)
  <root>/<AppName>/<version>/<path>.deploy      each file of the release
It serves whatever the folder holds (publish.py lays out a release) and answers 404 for a missing
file. It listens on localhost; its self-signed certificate for localhost is made with openssl on
first use, kept in cert/ beside this file (never committed), and trusted for Mono with
`cert-sync --user`. The first line it prints is its base address, https://localhost:PORT/.

Usage: serve.py --root SITE_FOLDER [--port PORT]   (port 0 picks a free one)
"""
import argparse, functools, http.server, os, secrets, ssl, subprocess

HERE = os.path.dirname(os.path.abspath(__file__))


def certificate():
    folder = os.path.join(HERE, "cert")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    if not (os.path.exists(cert) and os.path.exists(key)):
        os.makedirs(folder, exist_ok=True)
        # cert-sync makes the user store hold exactly the list given, and drops a new certificate
        # whose subject matches the one it replaces; a subject of its own keeps each one apart.
        subject = "/CN=localhost/O=update-server stand-in %s" % secrets.token_hex(4)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", key, "-out", cert, "-subj", subject,
                        "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    return cert, key


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, default=8443)
    args = parser.parse_args()

    cert, key = certificate()
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.abspath(args.root))
    server = http.server.ThreadingHTTPServer(("localhost", args.port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("https://localhost:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
