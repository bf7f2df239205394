#!/usr/bin/env python3
"""Stand-in for a connector (Konnektor), not a real device.

Answers HTTP on its address on the ports the connector page offers (80, 443, 8500, 8443, 9443);
9443 speaks TLS with a self-signed certificate made by openssl at start. Every answer names the
port and the Host header the request carried, and a request body is counted.

  connector.py --ip 10.98.1.2 [--ports 80,443,8500,8443,9443]
"""
import argparse
import http.server
import os
import ssl
import subprocess
import tempfile
import threading


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        text = f"Konnektor Port {self.server.server_address[1]} Host {self.headers.get('Host')} {self.command} {self.path} Body {len(body)}\n".encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)

    do_GET = do_POST = do_PUT = answer


def tls_context():
    folder = tempfile.mkdtemp(prefix="connector-")
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=Konnektor",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--ip", required=True)
    parser.add_argument("--ports", default="80,443,8500,8443,9443")
    args = parser.parse_args()

    servers = []
    for port in map(int, args.ports.split(",")):
        server = http.server.ThreadingHTTPServer((args.ip, port), Handler)
        if port == 9443:
            server.socket = tls_context().wrap_socket(server.socket, server_side=True)
        servers.append(server)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"Konnektor auf {args.ip}, Ports {args.ports}", flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
