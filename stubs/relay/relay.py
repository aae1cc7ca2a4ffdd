#!/usr/bin/env python3
"""Stand-in for a FriendlyIP relay, whose real servers can't be had here (../shared/relay.md).

Plain HTTP API (invite, accept, publish, cards, whoami) on port 8480 and anchor/bridge channels
on port 8481, on the one address given; run one per loopback address (127.0.0.1, 127.0.0.2, ...)
to have several candidates.

    python3 stubs/relay/relay.py 127.0.0.1 [--country-code CC] [--country NAME] [--city NAME]
"""
import argparse
import base64
import json
import socket
import socketserver
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HTTP_PORT, CHANNEL_PORT = 8480, 8481
PING_SEC = 20
GEO = {}
lock = threading.Lock()
anchors = {}  # (role, base64url id) -> Anchor
bridges = {}  # sid -> the side waiting for its pair
cards = {}  # topic -> {peer_id: card entry}, the newest per peer


def compact(obj):
    return json.dumps(obj, separators=(",", ":"))


def url_id(s):
    """Ids compare as base64url without padding, whichever base64 they came in."""
    return (s or "").replace("+", "-").replace("/", "_").rstrip("=")


class Anchor:
    def __init__(self, sock):
        self.sock = sock
        self.wlock = threading.Lock()

    def send(self, obj):
        with self.wlock:
            self.sock.sendall((compact(obj) + "\n").encode())


def publish(frame):
    """Keeps the card until its expires_at; a missing field or an unreadable card is a 400."""
    fields = [frame.get(k) for k in ("topic", "peer_id", "card", "sig")]
    if not all(isinstance(f, str) and f for f in fields):
        return 400
    topic, peer_id, card, sig = fields
    try:
        expires = int(json.loads(base64.urlsafe_b64decode(card + "=" * (-len(card) % 4)))["expires_at"])
    except (ValueError, KeyError, TypeError):
        return 400
    with lock:
        cards.setdefault(topic, {})[peer_id] = dict(peer_id=peer_id, card=card, sig=sig, expires_at=expires)
    return 200


def unexpired(topic):
    now = time.time()
    with lock:
        kept = [c for c in cards.get(topic, {}).values() if c["expires_at"] > now]
    return [dict(peer_id=c["peer_id"], card=c["card"], sig=c["sig"]) for c in kept]


def deliver(role, ident, kind, body):
    with lock:
        a = anchors.get((role, url_id(ident)))
    if a is None:
        return 404
    try:
        a.send({"type": kind, "blob": body})
        return 200
    except OSError:
        return 404


class Http(BaseHTTPRequestHandler):
    def reply(self, code, obj=None):
        data = compact(obj).encode() if obj is not None else b""
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        try:
            frame = json.loads(body)
        except ValueError:
            return self.reply(400)
        path = urlparse(self.path).path
        if path == "/v2/invite":
            self.reply(deliver("host", frame.get("host_id"), "invite", body))
        elif path == "/v2/accept":
            self.reply(deliver("friend", frame.get("friend_id"), "accept", body))
        elif path == "/v2/publish":
            self.reply(publish(frame))
        else:
            self.reply(404)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/v2/whoami":
            self.reply(200, dict(ip=self.client_address[0], **GEO))
        elif url.path == "/v2/cards":
            self.reply(200, {"cards": unexpired(parse_qs(url.query).get("topic", [""])[0])})
        else:
            self.reply(404)

    def log_message(self, *args):
        pass


class Channel(socketserver.StreamRequestHandler):
    rbufsize = 0  # unbuffered: after a bridge's first line the bytes are the mux's

    def handle(self):
        try:
            first = json.loads(self.rfile.readline(65536))
        except ValueError:
            return
        if first.get("op") == "anchor":
            self.anchor(first)
        elif first.get("op") == "bridge":
            self.bridge(first)

    def anchor(self, first):
        key = (first.get("role"), url_id(first.get("id")))
        me = Anchor(self.request)
        with lock:
            old = anchors.get(key)
            anchors[key] = me
        if old:
            shut(old.sock)
        stop = threading.Event()

        def pinger():
            while not stop.wait(PING_SEC):
                try:
                    me.send({"type": "ping"})
                except OSError:
                    return

        threading.Thread(target=pinger, daemon=True).start()
        try:
            me.send({"type": "hello"})
            while self.rfile.readline():
                pass
        except OSError:
            pass
        finally:
            stop.set()
            with lock:
                if anchors.get(key) is me:
                    del anchors[key]

    def bridge(self, first):
        sid, role = first.get("sid"), first.get("role")
        with lock:
            other = bridges.get(sid)
            if other and other["role"] != role:
                del bridges[sid]
            else:
                other = None
                me = {"role": role, "sock": self.request, "done": threading.Event()}
                bridges[sid] = me
        if other is None:
            me["done"].wait()  # the second side copies for both
            return
        try:
            for s in (other["sock"], self.request):
                s.sendall(b'{"type":"paired"}\n')
            back = threading.Thread(target=pump, args=(other["sock"], self.request), daemon=True)
            back.start()
            pump(self.request, other["sock"])
            back.join()
        except OSError:
            pass
        finally:
            shut(other["sock"])
            other["done"].set()


def shut(sock):
    try:
        sock.shutdown(socket.SHUT_RDWR)
    except OSError:
        pass


def pump(src, dst):
    try:
        while True:
            data = src.recv(65536)
            if not data:
                break
            dst.sendall(data)
    except OSError:
        pass
    shut(src)
    shut(dst)


class Channels(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description="FriendlyIP relay stand-in")
    ap.add_argument("host", help="the loopback address to listen on")
    ap.add_argument("--country-code", default="")
    ap.add_argument("--country", default="")
    ap.add_argument("--city", default="")
    args = ap.parse_args()
    GEO.update(country_code=args.country_code, country=args.country, city=args.city)
    ThreadingHTTPServer.allow_reuse_address = True
    http = ThreadingHTTPServer((args.host, HTTP_PORT), Http)
    threading.Thread(target=http.serve_forever, daemon=True).start()
    print("relay on %s:%d/%d" % (args.host, HTTP_PORT, CHANNEL_PORT), flush=True)
    Channels((args.host, CHANNEL_PORT), Channel).serve_forever()


if __name__ == "__main__":
    main()
