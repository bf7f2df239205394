#!/usr/bin/env python3
"""Stand-in for the BRIRENEX server's WireGuard API, not the real server.

Users and WireGuard subnets with their free places come from the arguments. Issuing a
configuration does the real work: a fresh key pair (Debian's wireguard-tools "wg genkey" and
"wg pubkey"), the next free address of the subnet, this server's public key and endpoint as the
peer; the subnet's free places go down. Each configuration is named BRIRENEX-<address>.

  POST /api/login            {"user", "password"}       -> {"token"}, 401 on a wrong password
  GET  /api/wireguard/subnets                            -> [{"subnet", "countFreeConfigs"}]
  POST /api/wireguard/configs [{"subnet", "count"}]      -> [{"name", "file"}]
The two WireGuard calls need "Authorization: Bearer <token>".

  brirenex-server.py --port 8088 --user admin:geheim --subnet 10.8.0.0/24:3 [--endpoint 127.0.0.1:51820]
"""
import argparse
import http.server
import ipaddress
import json
import secrets
import subprocess
import threading


def wg(*args, data=None):
    return subprocess.run(["wg", *args], input=data, capture_output=True, text=True, check=True).stdout.strip()


class State:
    def __init__(self, args):
        self.users = dict(u.split(":", 1) for u in args.user)
        self.subnets = {}
        for entry in args.subnet:
            net, free = entry.rsplit(":", 1)
            network = ipaddress.IPv4Network(net)
            hosts = list(network.hosts())[1:]  # the first address is this server's
            self.subnets[str(network)] = {"free": min(int(free), len(hosts)), "hosts": hosts}
        self.endpoint = args.endpoint
        self.private = wg("genkey")
        self.public = wg("pubkey", data=self.private)
        self.tokens = set()
        self.lock = threading.Lock()

    def issue(self, subnet, count):
        entry = self.subnets[subnet]
        configs = []
        for _ in range(count):
            address = entry["hosts"].pop(0)
            entry["free"] -= 1
            private = wg("genkey")
            network = ipaddress.IPv4Network(subnet)
            file = (f"[Interface]\nPrivateKey = {private}\nAddress = {address}/{network.prefixlen}\n\n"
                    f"[Peer]\nPublicKey = {self.public}\nAllowedIPs = {network}\nEndpoint = {self.endpoint}\nPersistentKeepalive = 25\n")
            configs.append({"name": f"BRIRENEX-{address}", "file": file})
        return configs


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")

    def authorized(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        if token in self.server.state.tokens:
            return True
        self.reply(401, {"error": "nicht angemeldet"})
        return False

    def do_POST(self):
        state = self.server.state
        if self.path == "/api/login":
            login = self.body() or {}
            if login.get("user") not in state.users or state.users[login["user"]] != login.get("password"):
                return self.reply(401, {"error": "Benutzer oder Passwort falsch"})
            token = secrets.token_hex(16)
            state.tokens.add(token)
            return self.reply(200, {"token": token})
        if self.path == "/api/wireguard/configs" and self.authorized():
            wanted = self.body() or []
            with state.lock:
                for w in wanted:
                    if w.get("subnet") not in state.subnets:
                        return self.reply(404, {"error": f"Subnetz {w.get('subnet')} unbekannt"})
                    if not 0 <= int(w.get("count", 0)) <= state.subnets[w["subnet"]]["free"]:
                        return self.reply(409, {"error": f"Im Subnetz {w['subnet']} sind nicht genug Plätze frei"})
                return self.reply(200, [c for w in wanted for c in state.issue(w["subnet"], int(w["count"]))])
        elif self.path != "/api/wireguard/configs":
            self.reply(404, {"error": "unbekannt"})

    def do_GET(self):
        if self.path != "/api/wireguard/subnets":
            return self.reply(404, {"error": "unbekannt"})
        if self.authorized():
            with self.server.state.lock:
                self.reply(200, [{"subnet": s, "countFreeConfigs": e["free"]} for s, e in self.server.state.subnets.items()])


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--bind", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8088)
    parser.add_argument("--user", action="append", required=True, help="user:password, repeatable")
    parser.add_argument("--subnet", action="append", default=[], help="CIDR:free places, repeatable")
    parser.add_argument("--endpoint", default="127.0.0.1:51820", help="this server's WireGuard endpoint")
    args = parser.parse_args()
    server = http.server.ThreadingHTTPServer((args.bind, args.port), Handler)
    server.state = State(args)
    print(f"BRIRENEX-Stand-in auf http://{args.bind}:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
