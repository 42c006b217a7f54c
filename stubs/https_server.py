#!/usr/bin/env python3
"""Stand-in for the web: an HTTPS file server and an HTTPS_PROXY that answers for
api.pwnedpasswords.com, haveibeenpwned.com and www.virustotal.com from local data.

Bound to 127.0.0.1. One port speaks both TLS (direct https://127.0.0.1:PORT/...) and plain HTTP
for proxy requests (CONNECT host:443, then TLS with a certificate for that host, signed by a CA
made here; trust it with SSL_CERT_FILE=<certs>/ca.pem).

  python3 stubs/https_server.py [--port N] [--files DIR] [--data DIR] [--certs DIR]

--port (else ALNETO_STUB_HTTPS_PORT, else 8443; 0 = any free port). --files: files served for
127.0.0.1 and any other host (a file under FILES/HOST/ wins over FILES/). --data: pwned-passwords.txt
(password:count per line), hibp.json, virustotal.json (default stubs/services). --certs: where the CA
and host certificates are kept (default $TMPDIR/alneto-stub-certs). Prints "listening https://127.0.0.1:PORT"
and "SSL_CERT_FILE=..." when ready.
"""
import argparse, base64, hashlib, json, os, random, shutil, socket, ssl, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))


class Certs:
    """A CA made on first use and one certificate per host name, signed by it (openssl CLI)."""

    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        self.contexts = {}
        self.ca = os.path.join(folder, "ca.pem")
        self.ca_key = os.path.join(folder, "ca.key")
        self.key = os.path.join(folder, "host.key")
        if not os.path.exists(self.ca):
            # Made aside and moved in whole, so servers started together agree on one CA.
            os.makedirs(os.path.dirname(os.path.abspath(folder)), exist_ok=True)
            new = tempfile.mkdtemp(dir=os.path.dirname(os.path.abspath(folder)))
            self._run("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                      "-keyout", os.path.join(new, "ca.key"), "-out", os.path.join(new, "ca.pem"), "-days", "3650",
                      "-subj", "/CN=ALNETO stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE",
                      "-addext", "keyUsage=critical,keyCertSign,cRLSign")
            self._run("genpkey", "-algorithm", "EC", "-pkeyopt", "ec_paramgen_curve:prime256v1",
                      "-out", os.path.join(new, "host.key"))
            try:
                os.rename(new, folder)
            except OSError:
                shutil.rmtree(new, ignore_errors=True)

    @staticmethod
    def _run(*args):
        subprocess.run(["openssl", *args], check=True, capture_output=True)

    def context(self, host):
        host = host.strip("[]").lower()
        with self.lock:
            if host in self.contexts:
                return self.contexts[host]
            pem = os.path.join(self.folder, host.replace(":", "_") + ".pem")
            if not os.path.exists(pem):
                is_ip = all(p.isdigit() for p in host.split(".")) or ":" in host
                san = f"IP:{host}" if is_ip else f"DNS:{host}"
                if host in ("127.0.0.1", "localhost"):
                    san = "IP:127.0.0.1,DNS:localhost"
                csr, ext = f"{pem}.{os.getpid()}.csr", f"{pem}.{os.getpid()}.ext"
                self._run("req", "-new", "-key", self.key, "-subj", "/CN=" + host, "-out", csr)
                with open(ext, "w") as f:
                    f.write(f"subjectAltName={san}\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
                self._run("x509", "-req", "-in", csr, "-CA", self.ca, "-CAkey", self.ca_key, "-set_serial",
                          str(random.getrandbits(63)),
                          "-days", "800", "-extfile", ext, "-out", csr + ".pem")
                os.replace(csr + ".pem", pem)
                os.remove(csr); os.remove(ext)
            ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            ctx.load_cert_chain(pem, self.key)
            self.contexts[host] = ctx
            return ctx


class Services:
    """The three outside services, answered from the files in the data folder."""

    def __init__(self, folder):
        self.folder = folder

    def _json(self, name):
        path = os.path.join(self.folder, name)
        return json.load(open(path, encoding="utf-8")) if os.path.exists(path) else {}

    def pwned_range(self, prefix, padded):
        """SHA-1 suffixes and counts of the leaked passwords whose hash starts with the prefix."""
        if len(prefix) != 5 or any(c not in "0123456789ABCDEFabcdef" for c in prefix):
            return 400, "text/plain", "The hash prefix was not in a valid format"
        prefix = prefix.upper()
        lines = []
        path = os.path.join(self.folder, "pwned-passwords.txt")
        for line in open(path, encoding="utf-8") if os.path.exists(path) else []:
            password, _, count = line.rstrip("\n").rpartition(":")
            digest = hashlib.sha1(password.encode("utf-8")).hexdigest().upper()
            if password and digest.startswith(prefix):
                lines.append(f"{digest[5:]}:{int(count)}")
        if padded:  # like the real API: made-up suffixes with a count of 0, so the size tells nothing
            rnd = random.Random(prefix)
            while len(lines) < 800:
                lines.append("%035X:0" % rnd.getrandbits(140))
            rnd.shuffle(lines)
        return 200, "text/plain", "\r\n".join(lines)

    def hibp(self, path, query, headers):
        if not headers.get("hibp-api-key", "").strip():
            return 401, "application/json", json.dumps({"statusCode": 401, "message": "Access denied due to missing hibp-api-key."})
        prefix = "/api/v3/breachedaccount/"
        if not path.startswith(prefix):
            return 404, "text/plain", ""
        account = unquote(path[len(prefix):]).strip().lower()
        data = self._json("hibp.json")
        names = {n.lower() for n in data.get("accounts", {}).get(account, [])}
        found = [b for b in data.get("breaches", []) if b["Name"].lower() in names]
        if not found:
            return 404, "text/plain", ""
        if parse_qs(query).get("truncateResponse", ["true"])[0].lower() != "false":
            found = [{"Name": b["Name"]} for b in found]
        return 200, "application/json", json.dumps(found)

    def virustotal(self, path, headers):
        if not headers.get("x-apikey", "").strip():
            return 401, "application/json", json.dumps({"error": {"code": "WrongCredentialsError", "message": "Wrong API key"}})
        data = self._json("virustotal.json")
        parts = path.strip("/").split("/")
        if len(parts) == 4 and parts[:3] == ["api", "v3", "files"]:
            key = parts[3].lower()
            record = {k.lower(): v for k, v in data.get("files", {}).items()}.get(key)
            kind = "file"
        elif len(parts) == 4 and parts[:3] == ["api", "v3", "urls"]:
            # The URL id is the unpadded URL-safe Base64 of the address.
            by_id = {base64.urlsafe_b64encode(u.encode()).decode().rstrip("="): u for u in data.get("urls", {})}
            url = by_id.get(parts[3])
            record = data["urls"][url] if url else None
            key = hashlib.sha256(url.encode()).hexdigest() if url else ""
            kind = "url"
        else:
            return 404, "application/json", json.dumps({"error": {"code": "NotFoundError", "message": "Not found"}})
        if record is None:
            return 404, "application/json", json.dumps({"error": {"code": "NotFoundError", "message": f"{parts[3]} not found"}})
        return 200, "application/json", json.dumps({"data": {"id": key, "type": kind, "attributes": record}})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def setup(self):
        super().setup()
        try:
            first = self.request.recv(1, socket.MSG_PEEK)
        except OSError:
            first = b""
        if first == b"\x16":  # a TLS handshake: https://127.0.0.1:PORT/ directly
            try:
                self._start_tls("127.0.0.1")
            except (ssl.SSLError, OSError) as e:
                self.log_message("TLS failed: %s", e)
                self.rfile = open(os.devnull, "rb")  # nothing more to read: the request ends here

    def _start_tls(self, host):
        tls = self.server.certs.context(host).wrap_socket(self.request, server_side=True)
        self.request = self.connection = tls
        self.rfile = tls.makefile("rb")
        self.wfile = tls.makefile("wb")

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            self._start_tls(host)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS for %s failed: %s", host, e)
            self.close_connection = True
            return
        self.tunnel_host = host
        self.close_connection = False

    def do_GET(self):
        url = urlsplit(self.path)
        host = (self.tunnel_host or url.hostname or self.headers.get("Host", "127.0.0.1").rsplit(":", 1)[0]).lower()
        headers = {k.lower(): v for k, v in self.headers.items()}
        services = self.server.services
        if host == "api.pwnedpasswords.com" and url.path.startswith("/range/"):
            answer = services.pwned_range(url.path[len("/range/"):], headers.get("add-padding", "").lower() == "true")
        elif host == "haveibeenpwned.com":
            answer = services.hibp(url.path, url.query, headers)
        elif host == "www.virustotal.com":
            answer = services.virustotal(url.path, headers)
        else:
            answer = self._file(host, unquote(url.path))
        self._send(*answer)

    def do_HEAD(self):
        self.do_GET()

    def _file(self, host, path):
        root = os.path.realpath(self.server.files)
        for base in (os.path.join(root, host), root):
            full = os.path.realpath(os.path.join(base, path.lstrip("/")))
            if full.startswith(root + os.sep) and os.path.isfile(full):
                return 200, "application/octet-stream", open(full, "rb").read()
        return 404, "text/plain", "not found"

    def _send(self, status, content_type, body):
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)


def main():
    p = argparse.ArgumentParser(description="HTTPS stand-in server (files + HTTPS_PROXY for HIBP and VirusTotal)")
    p.add_argument("--port", type=int, default=int(os.environ.get("ALNETO_STUB_HTTPS_PORT", "8443")))
    p.add_argument("--files", default=os.path.join(HERE, "www"))
    p.add_argument("--data", default=os.path.join(HERE, "services"))
    p.add_argument("--certs", default=os.path.join(tempfile.gettempdir(), "alneto-stub-certs"))
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.certs = Certs(a.certs)
    server.services = Services(a.data)
    server.files = a.files
    print(f"listening https://127.0.0.1:{server.server_address[1]}", flush=True)
    print(f"SSL_CERT_FILE={server.certs.ca}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
