#!/usr/bin/env python3
"""Stand-in for a card terminal (Kartenterminal), not a real device.

Answers SICCT service discovery requests (UDP 4742) with a service announcement of its own
address, TCP port, MAC address and terminal name, sent to the address and port named in the
request. Accepts TCP connections on its address, ports 4742 and 443, greets each with a line that
names the terminal and port, then echoes what it receives.
The packet layout is the one written at the top of ServicePackager.cs.

  cardterminal.py --ip 10.99.0.2 --name KT-1 [--mac 00:0d:f8:00:00:01] [--port 4742] [--udp-bind 0.0.0.0]
"""
import argparse
import ipaddress
import socket
import socketserver
import struct
import threading

DISCOVERY, ANNOUNCEMENT = 1, 2


def packet(kind, ip, port, mac, name):
    raw = name.encode()
    return bytes([kind, 1, 0]) + ipaddress.IPv4Address(ip).packed + struct.pack(">H", port) + bytes.fromhex(mac.replace(":", "")) + bytes([len(raw)]) + raw


def serve_udp(args):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    sock.bind((args.udp_bind, 4742))
    while True:
        data, sender = sock.recvfrom(2048)
        if len(data) < 16 or data[0] != DISCOVERY or len(data) != 16 + data[15]:
            continue
        answer_ip = str(ipaddress.IPv4Address(data[3:7]))
        answer_port = struct.unpack(">H", data[7:9])[0]
        sock.sendto(packet(ANNOUNCEMENT, args.ip, args.port, args.mac, args.name), (answer_ip, answer_port))
        print(f"discovery from {sender[0]}:{sender[1]}, announcement to {answer_ip}:{answer_port}", flush=True)


class Greeter(socketserver.BaseRequestHandler):
    def handle(self):
        port = self.server.server_address[1]
        self.request.sendall(f"Kartenterminal {self.server.name} erreicht auf Port {port}\n".encode())
        print(f"tcp {self.client_address[0]} -> port {port}", flush=True)
        while data := self.request.recv(4096):
            self.request.sendall(data)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--ip", required=True, help="own IPv4 address, announced and listened on")
    parser.add_argument("--name", required=True, help="SICCT terminal name")
    parser.add_argument("--mac", default="00:0d:f8:00:00:01")
    parser.add_argument("--port", type=int, default=4742, help="announced TCP port")
    parser.add_argument("--udp-bind", default="0.0.0.0", help="address the discovery socket binds to")
    args = parser.parse_args()

    for port in sorted({args.port, 4742, 443}):
        server = Server((args.ip, port), Greeter)
        server.name = args.name
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"Kartenterminal {args.name} auf {args.ip}", flush=True)
    serve_udp(args)


if __name__ == "__main__":
    main()
