#!/usr/bin/env python3
"""Stand-in for the launcher's one server, https://play.game.example, which can't be had here.

Not the real thing. It stands in for:
- the release files under /files/: the game zip, its signed manifest (manifest-windows.json),
  the signed file manifest with its blobs, the launcher zip with manifest-launcher.json, news.json;
- the Nakama game server's API as the launcher calls it (device sign-in, session refresh and
  logout, the game's RPCs, /t/open), with accounts, codes, balances, orders and subscriptions
  kept in memory;
- Stripe Checkout and the billing portal: a page that takes no payment. An order stays open until
  it is cancelled or expires; only a test's own POST /stub/orders/<session_id>/paid marks it paid.

Python 3's standard library only: RSA signing (SHA-256, PKCS#1 v1.5) is written out below.

  standin.py publish --root DIR --server http://127.0.0.1:PORT --game GAMEDIR --version V
                     [--min-version V] [--launcher EXE --launcher-version V] [--news FILE]
  standin.py serve --root DIR --port PORT

publish writes DIR/files/ and DIR/launcher-dev.txt: that file beside KingpinLauncher.exe turns the
launcher's DEV mode on and points it here. serve answers on 127.0.0.1:PORT. A sign-in code, which
the real server emails, is written to DIR/standin.log.
"""
import argparse, base64, gzip, hashlib, hmac, json, math, os, re, secrets, shutil, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

KEY_ID = "dev"
CHUNK_THRESHOLD = 8 * 1024 * 1024   # Chunker.ChunkThreshold: up to this size a file is one blob
DIGEST_INFO = bytes.fromhex("3031300d060960864801650304020105000420")
SMALL_PRIMES = [p for p in range(3, 2000) if all(p % q for q in range(2, int(p ** 0.5) + 1))]


# ------------------------------------------------------------------ RSA, SHA-256, PKCS#1 v1.5

def _probably_prime(n, rounds=40):
    d, s = n - 1, 0
    while d % 2 == 0:
        d, s = d // 2, s + 1
    for _ in range(rounds):
        x = pow(secrets.randbelow(n - 3) + 2, d, n)
        if x in (1, n - 1):
            continue
        for _ in range(s - 1):
            x = pow(x, 2, n)
            if x == n - 1:
                break
        else:
            return False
    return True


def _prime(bits):
    while True:
        n = secrets.randbits(bits) | (3 << (bits - 2)) | 1
        if all(n % p for p in SMALL_PRIMES) and _probably_prime(n):
            return n


def make_key(bits=2048):
    e = 65537
    while True:
        p, q = _prime(bits // 2), _prime(bits // 2)
        phi = (p - 1) * (q - 1)
        if p != q and math.gcd(e, phi) == 1:
            return {"n": p * q, "e": e, "d": pow(e, -1, phi)}


def sign(key, data):
    k = (key["n"].bit_length() + 7) // 8
    t = DIGEST_INFO + hashlib.sha256(data).digest()
    em = b"\x00\x01" + b"\xff" * (k - len(t) - 3) + b"\x00" + t
    return pow(int.from_bytes(em, "big"), key["d"], key["n"]).to_bytes(k, "big")


def key_xml(key):
    b = lambda i: base64.b64encode(i.to_bytes((i.bit_length() + 7) // 8, "big")).decode()
    return "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>" % (b(key["n"]), b(key["e"]))


def envelope(key, payload):
    data = json.dumps(payload).encode()
    return json.dumps({"format": 1, "key": KEY_ID, "payload": base64.b64encode(data).decode(),
                       "sig": base64.b64encode(sign(key, data)).decode()})


# ------------------------------------------------------------------ publishing

def sha256(data):
    return hashlib.sha256(data).hexdigest()


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data if isinstance(data, bytes) else data.encode())


def kept(root, name, make):
    path = os.path.join(root, name)
    if not os.path.exists(path):
        write(path, make())
    return open(path).read()


def release(files, base, platform, name, zipped, version, min_version=""):
    write(os.path.join(files, name), zipped)
    manifest = {"product": "kingpin-legacy", "platform": platform, "version": version, "file": name,
                "url": base + name, "size": len(zipped), "sha256": sha256(zipped), "min_version": min_version}
    return manifest


def publish(a):
    files = os.path.join(a.root, "files")
    key = {k: int(v) for k, v in json.loads(kept(a.root, "signing-key.json",
                                                  lambda: json.dumps({k: str(v) for k, v in make_key().items()}))).items()}
    server_key = kept(a.root, "server-key.txt", lambda: secrets.token_hex(16)).strip()
    base = a.server.rstrip("/") + "/files/"

    game = sorted(os.path.relpath(os.path.join(d, f), a.game).replace(os.sep, "/")
                  for d, _, fs in os.walk(a.game) for f in fs)
    zip_path = os.path.join(a.root, "game.zip")
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
        for rel in game:
            z.write(os.path.join(a.game, rel), rel)
    zip_name = "KingpinLegacy-%s.zip" % a.version
    m = release(files, base, "windows", zip_name, open(zip_path, "rb").read(), a.version, a.min_version)
    write(os.path.join(files, "manifest-windows.json"), envelope(key, m))

    # The file manifest (PatchManifest): one blob a file, files up to the chunk threshold only.
    entries = []
    for rel in game:
        raw = open(os.path.join(a.game, rel), "rb").read()
        if len(raw) > CHUNK_THRESHOLD:
            sys.exit("the stand-in publishes files up to %d bytes whole: %s is bigger" % (CHUNK_THRESHOLD, rel))
        blobs = []
        if raw:
            gz = gzip.compress(raw, mtime=0)
            write(os.path.join(files, "blobs", sha256(raw) + ".gz"), gz)
            blobs.append({"sha256": sha256(raw), "size": len(raw), "gz": len(gz), "gz_sha256": sha256(gz)})
        entries.append({"path": rel, "size": len(raw), "sha256": sha256(raw), "blobs": blobs})
    write(os.path.join(files, zip_name[:-4] + ".files.json"), envelope(key, {
        "product": "kingpin-legacy", "platform": "windows-files", "format": 1, "version": a.version, "zip": zip_name,
        "zip_sha256": m["sha256"], "issued": int(time.time()), "files": entries}))

    if a.launcher:
        with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
            z.write(a.launcher, "KingpinLauncher.exe")
        lm = release(files, base, "windows-launcher", "KingpinLauncher-%s.zip" % a.launcher_version,
                     open(zip_path, "rb").read(), a.launcher_version)
        write(os.path.join(files, "manifest-launcher.json"), envelope(key, lm))
    os.remove(zip_path)
    if a.news:
        shutil.copyfile(a.news, os.path.join(files, "news.json"))
    write(os.path.join(a.root, "launcher-dev.txt"), "server=%s\nserver_key=%s\nkey=%s %s\n"
          % (a.server.rstrip("/"), server_key, KEY_ID, key_xml(key)))
    print("published %s (%d files) to %s" % (a.version, len(game), files))


# ------------------------------------------------------------------ the game server

def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64url(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


class Problem(Exception):
    def __init__(self, status, message, code):
        super().__init__(message)
        self.status, self.code = status, code


class Server:
    """Accounts, devices, codes, tickets, orders and subscriptions, in memory."""

    def __init__(self, root):
        self.root = root
        self.server_key = open(os.path.join(root, "server-key.txt")).read().strip()
        here = os.path.dirname(os.path.abspath(__file__))
        self.catalogue = json.load(open(os.path.join(here, "catalogue.json"), encoding="utf-8"))
        self.secret = secrets.token_bytes(32)
        self.lock = threading.Lock()
        self.users, self.devices, self.emails, self.codes = {}, {}, {}, {}
        self.revoked, self.tickets, self.opens, self.orders = set(), {}, {}, {}

    def log(self, text):
        line = time.strftime("%H:%M:%S ") + text
        print(line, file=sys.stderr, flush=True)
        with open(os.path.join(self.root, "standin.log"), "a", encoding="utf-8") as f:
            f.write(line + "\n")

    # tokens: JWT-shaped, HMAC-signed, with the uid and exp claims the launcher reads
    def jwt(self, uid, device, kind, seconds):
        claims = {"uid": uid, "dev": device, "typ": kind, "tid": secrets.token_hex(8), "exp": int(time.time()) + seconds}
        head = b64url(b'{"alg":"HS256","typ":"JWT"}') + "." + b64url(json.dumps(claims).encode())
        return head + "." + b64url(hmac.new(self.secret, head.encode(), hashlib.sha256).digest())

    def claims(self, token, kind):
        try:
            head, _, sig = token.rpartition(".")
            good = hmac.compare_digest(unb64url(sig), hmac.new(self.secret, head.encode(), hashlib.sha256).digest())
            c = json.loads(unb64url(head.split(".")[1]))
        except (ValueError, IndexError):
            raise Problem(401, "Auth token invalid", 16)
        if not good or c["typ"] != kind or c["exp"] < time.time() or c["tid"] in self.revoked:
            raise Problem(401, "Auth token invalid", 16)
        return c

    def session(self, uid, device):
        return {"token": self.jwt(uid, device, "access", 3600), "refresh_token": self.jwt(uid, device, "refresh", 86400 * 30)}

    def basic(self, header):
        if header != "Basic " + base64.b64encode((self.server_key + ":").encode()).decode():
            raise Problem(401, "Server key invalid", 16)

    def authenticate(self, body):
        device = str(body.get("id", ""))
        if not 10 <= len(device) <= 128:
            raise Problem(400, "Device ID invalid", 3)
        if device not in self.devices:
            uid = secrets.token_hex(16)
            self.users[uid] = {"email": "", "name": "Boss-" + uid[:4], "tokens": 0, "band": 0, "hq": 3, "subs": [],
                               "spent": set(), "source": None}
            self.devices[device] = uid
        return self.session(self.devices[device], device)

    # ---- RPCs
    def rpc(self, name, c, body, base):
        u = self.users[c["uid"]]
        if name == "beta_request_code":
            email = str(body.get("email", "")).strip().lower()
            if not re.match(r"^[^@\s]+@[^@\s]+\.[^@\s]+$", email):
                return {"ok": False, "message": "That email doesn't look right."}
            code = "%06d" % secrets.randbelow(10 ** 6)
            self.codes[email] = {"code": code, "device": c["dev"], "until": time.time() + 600, "tries": 0}
            self.log("sign-in code for %s: %s" % (email, code))
            return {"ok": True, "resend_in_s": 30}
        if name == "beta_verify_code":
            email = str(body.get("email", "")).strip().lower()
            want = self.codes.get(email)
            if not want or want["until"] < time.time() or want["tries"] >= 5 or want["device"] != body.get("device_id"):
                return {"ok": False, "message": "Ask for a new code."}
            if body.get("code") != want["code"]:
                want["tries"] += 1
                return {"ok": False, "message": "That code isn't right."}
            del self.codes[email]
            owner = self.emails.setdefault(email, c["uid"])
            self.users[owner]["email"] = email
            self.devices[c["dev"]] = owner
            return {"ok": True, "email": email}
        if name == "beta_status":
            return {"ok": True, "signed_in": bool(u["email"]) and self.devices.get(c["dev"]) == c["uid"]}
        if name == "launcher_game_ticket":
            if not u["email"]:
                return {"ok": False, "reason": "not signed in"}
            ticket = "lt1." + secrets.token_hex(20)
            self.tickets[ticket] = (c["uid"], time.time() + 120)
            return {"ok": True, "ticket": ticket}
        if name == "launcher_source":
            oid = next((o for o, v in self.opens.items() if v["ticket"] == body.get("ticket")), None)
            if oid is None or self.opens[oid]["claimed_by"] not in (None, c["uid"]):
                return {"ok": False, "reason": "unknown or claimed ticket"}
            first = u["source"] is None
            self.opens[oid]["claimed_by"], u["source"] = c["uid"], self.opens[oid]["tag"]
            return {"ok": True, "linked": first}
        if name == "beta_web_catalogue":
            return self.shop(u)
        if name == "profile_get":
            return {"ok": True, "profiles": {i: {"hq": self.users[i]["hq"]} for i in body.get("ids", []) if i in self.users}}
        if name == "beta_web_set_adult":
            if body.get("confirm") is not True:
                return {"ok": False, "message": "Tick the box to confirm."}
            u["band"] = 2
            return self.shop(u)
        if name in ("beta_web_checkout", "beta_web_subscribe"):
            return self.checkout(u, c["uid"], name, body, base)
        if name == "beta_web_order":
            o = self.order(c["uid"], body)
            if o is None:
                return {"ok": False, "message": "No such order."}
            return {"ok": True, "order": {k: o[k] for k in ("status", "name", "item", "quantity", "payback_tokens", "message")}}
        if name == "beta_web_cancel":
            o = self.order(c["uid"], body)
            if o is not None and o["status"] == "open":
                o["status"] = "cancelled"
            return {"ok": o is not None}
        if name == "beta_web_spend":
            it = next((i for i in self.catalogue["items"] if i["id"] == body.get("item") and i["buy_with"] == "tokens"), None)
            if it is None or body.get("expect") != it["token_price"]:
                return {"ok": False, "message": "That price has changed."}
            if body.get("txn") not in u["spent"]:
                if u["tokens"] < it["token_price"]:
                    return {"ok": False, "message": "Not enough Tokens."}
                u["tokens"] -= it["token_price"]
                u["spent"].add(body.get("txn"))
            return {"ok": True, "tokens": u["tokens"]}
        if name in ("beta_web_sub_cancel", "beta_web_sub_resume"):
            for s in u["subs"]:
                if s["id"] == body.get("sub_id"):
                    s["cancel_at_end"] = name == "beta_web_sub_cancel"
                    return {"ok": True}
            return {"ok": False, "message": "No such membership."}
        if name == "beta_web_portal":
            return {"ok": True, "url": base + "/portal/" + c["uid"]}
        raise Problem(404, "RPC function not found", 5)

    def shop(self, u):
        adult, cat = u["band"] == 2, self.catalogue
        items = []
        for it in cat["items"]:
            x = dict(it)
            if it["buy_with"] == "money":
                x.update(available=adult, blocked="" if adult else "Confirm your age first.", payback_tokens=2 * it["tokens"])
            else:
                x.update(token_available=u["tokens"] >= it["token_price"],
                         token_blocked="" if u["tokens"] >= it["token_price"] else "Not enough Tokens.", hq=u["hq"])
            items.append(x)
        plans = [dict(p, available=adult, blocked="" if adult else "Confirm your age first.") for p in cat["plans"]]
        return {"ok": True, "account": {"name": u["name"]}, "tokens": u["tokens"], "payments_on": True, "packs_down": False,
                "age": {"band": u["band"], "message": ""}, "items": items, "plans": plans,
                "subs": [dict(s, live=True) for s in u["subs"]], "consent": {"text": cat["consent"]},
                "sub_consent": {"text": cat["sub_consent"]}, "quantity_cap": {"text": cat["quantity_cap"]}}

    def checkout(self, u, uid, name, body, base):
        if u["band"] != 2:
            return {"ok": False, "message": "Confirm your age first."}
        if name == "beta_web_checkout":
            it = next((i for i in self.catalogue["items"] if i["id"] == body.get("item") and i["buy_with"] == "money"), None)
            qty = body.get("quantity", 1)
            if it is None or not isinstance(qty, int) or not 1 <= qty <= it["max_quantity"]:
                return {"ok": False, "message": "That can't be bought."}
            order = {"item": it["id"], "name": it["name"], "quantity": qty, "payback_tokens": 2 * it["tokens"] * qty}
        else:
            it = next((p for p in self.catalogue["plans"] if p["id"] == body.get("plan")), None)
            if it is None:
                return {"ok": False, "message": "No such membership."}
            order = {"item": it["id"], "name": it["name"], "quantity": 1, "payback_tokens": it["payback_tokens"]}
        sid = "cs_test_" + secrets.token_hex(12)
        order.update(uid=uid, status="open", message="", until=time.time() + 1800, sub=name == "beta_web_subscribe")
        self.orders[sid] = order
        self.log("checkout %s opened for %s" % (sid, order["name"]))
        return {"ok": True, "url": base + "/checkout/" + sid, "session_id": sid}

    def order(self, uid, body):
        o = self.orders.get(body.get("session_id"))
        if o is None or o["uid"] != uid:
            return None
        if o["status"] == "open" and o["until"] < time.time():
            o["status"] = "expired"
        return o

    def pay(self, sid):
        """The test's own call: the payment the stand-in never takes."""
        o = self.orders.get(sid)
        if o is None or o["status"] != "open":
            raise Problem(409, "order isn't open", 9)
        u = self.users[o["uid"]]
        if o["sub"]:
            plan = next(p for p in self.catalogue["plans"] if p["id"] == o["item"])
            u["subs"].append({"id": "sub_" + secrets.token_hex(6), "plan": plan["id"], "cancel_at_end": False,
                              "renews_at": int(time.time()) + 30 * 86400})
            u["tokens"] += plan["monthly_tokens"]
        else:
            u["tokens"] += next(i["tokens"] for i in self.catalogue["items"] if i["id"] == o["item"]) * o["quantity"]
        o["status"] = "paid"
        return {"ok": True}

    def first_open(self, body):
        oid = str(body.get("oid", ""))
        if not re.match(r"^[0-9a-f]{32}$", oid):
            raise Problem(400, "bad oid", 3)
        entry = self.opens.setdefault(oid, {"ticket": "lt1.fo-%s.%s" % (oid, secrets.token_hex(8)),
                                            "tag": str(body.get("tag", ""))[:31], "claimed_by": None})
        if entry["claimed_by"]:
            return {"ok": True, "linked": True}
        return {"ok": True, "ticket": entry["ticket"]}

    def handle(self, method, path, headers, body, base):
        url = urlsplit(path)
        auth = headers.get("Authorization", "")
        with self.lock:
            if method == "POST" and url.path == "/v2/account/authenticate/device":
                self.basic(auth)
                return self.authenticate(body)
            if method == "POST" and url.path == "/v2/account/session/refresh":
                self.basic(auth)
                c = self.claims(str(body.get("token", "")), "refresh")
                return self.session(c["uid"], c["dev"])
            if method == "POST" and url.path == "/t/open":
                return self.first_open(body)
            m = re.match(r"^/stub/orders/([\w]+)/paid$", url.path)
            if method == "POST" and m:
                return self.pay(m.group(1))
            if not auth.startswith("Bearer "):
                raise Problem(401, "Auth token required", 16)
            c = self.claims(auth[7:], "access")
            if method == "POST" and url.path.startswith("/v2/rpc/"):
                return self.rpc(url.path[8:], c, body, base)
            if method == "POST" and url.path == "/v2/account/unlink/device":
                if self.devices.get(body.get("id")) == c["uid"]:
                    del self.devices[body["id"]]
                return {}
            if method == "POST" and url.path == "/v2/session/logout":
                for t in (body.get("token", ""), body.get("refresh_token", "")):
                    try:
                        self.revoked.add(json.loads(unb64url(t.split(".")[1]))["tid"])
                    except (ValueError, IndexError, KeyError):
                        pass
                return {}
        raise Problem(404, "Not found", 5)


def handler(server, files):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            server.log("%s %s" % (self.requestline, self.headers.get("Range", "")))

        def send(self, status, data, kind="application/json", extra=()):
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            for k, v in extra:
                self.send_header(k, v)
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            path = urlsplit(self.path).path
            if path.startswith("/files/"):
                return self.file(path[7:])
            m = re.match(r"^/(checkout|portal)/(\w+)$", path)
            if m:
                page = ("<!doctype html><title>Stand-in %s</title><h1>Stand-in %s</h1><p>%s takes no payment: this is "
                        "the Kingpin Legacy launcher's test server, not Stripe.</p>" % (m.group(1), m.group(1), m.group(2)))
                return self.send(200, page.encode(), "text/html; charset=utf-8")
            self.send(404, b'{"error":"Not found","code":5}')

        def file(self, rel):
            full = os.path.realpath(os.path.join(files, rel))
            if not full.startswith(os.path.realpath(files) + os.sep) or not os.path.isfile(full):
                return self.send(404, b"not found", "text/plain")
            data = open(full, "rb").read()
            m = re.match(r"^bytes=(\d+)-(\d*)$", self.headers.get("Range", ""))
            if m and int(m.group(1)) < len(data):
                start, end = int(m.group(1)), min(int(m.group(2) or len(data) - 1), len(data) - 1)
                return self.send(206, data[start:end + 1], "application/octet-stream",
                                 [("Content-Range", "bytes %d-%d/%d" % (start, end, len(data)))])
            self.send(200, data, "application/json" if rel.endswith(".json") else "application/octet-stream")

        def do_POST(self):
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            try:
                body = json.loads(raw or b"{}")
                if not isinstance(body, dict):
                    raise Problem(400, "body isn't an object", 3)
                reply = server.handle("POST", self.path, self.headers, body, "http://" + self.headers.get("Host", ""))
                self.send(200, json.dumps(reply).encode())
            except ValueError:
                self.send(400, b'{"error":"bad json","code":3}')
            except Problem as p:
                self.send(p.status, json.dumps({"error": str(p), "message": str(p), "code": p.code}).encode())

    return Handler


def serve(a):
    server = Server(a.root)
    httpd = ThreadingHTTPServer(("127.0.0.1", a.port), handler(server, os.path.join(a.root, "files")))
    server.log("stand-in serving %s on 127.0.0.1:%d" % (a.root, a.port))
    httpd.serve_forever()


def main():
    p = argparse.ArgumentParser(description="Stand-in for the Kingpin Legacy launcher's server.")
    sub = p.add_subparsers(dest="command", required=True)
    pub = sub.add_parser("publish")
    pub.add_argument("--root", required=True)
    pub.add_argument("--server", required=True)
    pub.add_argument("--game", required=True)
    pub.add_argument("--version", required=True)
    pub.add_argument("--min-version", default="")
    pub.add_argument("--launcher", default="")
    pub.add_argument("--launcher-version", default="1.4.0")
    pub.add_argument("--news", default="")
    srv = sub.add_parser("serve")
    srv.add_argument("--root", required=True)
    srv.add_argument("--port", type=int, required=True)
    a = p.parse_args()
    publish(a) if a.command == "publish" else serve(a)


if __name__ == "__main__":
    main()
