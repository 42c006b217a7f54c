#!/usr/bin/env python3
"""Stand-in for Ollama, the local AI server: its HTTP API /api/tags, /api/embed and /api/chat (not streamed).

Embeddings are computed from the words of each text (hashed word counts). The chat answer is built
from the <context> excerpts in the request: it quotes the excerpt that best matches the question,
with its number. Bound to 127.0.0.1.

  python3 stubs/ollama_server.py [--port N] [--models llama3.2,nomic-embed-text]

--port (else ALNETO_STUB_OLLAMA_PORT, else 11434; 0 = any free port). Point ALNETO_OLLAMA_URL at the
printed "listening http://127.0.0.1:PORT".
"""
import argparse, json, math, os, re, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DIMENSIONS = 256
WORD = re.compile(r"[a-z0-9]+")
PREFIX = re.compile(r"^search_(query|document): ")


def words(text):
    return [w for w in WORD.findall(text.lower()) if len(w) > 2]


def embed(text):
    vector = [0.0] * DIMENSIONS
    for w in words(PREFIX.sub("", text)):
        vector[zlib.crc32(w.encode()) % DIMENSIONS] += 1.0
    return [math.log1p(x) for x in vector]


def answer(messages):
    """Quotes the context line that best matches the question (rarer and longer shared words count more), citing its excerpt."""
    user = next((m["content"] for m in reversed(messages) if m.get("role") == "user"), "")
    question = user.rsplit("Question:", 1)[-1].strip()
    context = re.search(r"<context>\n(.*)</context>", user, re.S)
    excerpts = re.findall(r"^\[(\d+)\] from (.*?):\n(.*?)(?=^\[\d+\] from |\Z)", context.group(1) if context else "", re.S | re.M)
    lines = [(n, src, l.strip()) for n, src, text in excerpts for l in text.splitlines() if l.strip()]
    if not lines:
        return f"The context has nothing about that. As general advice: {question} is best checked in ALNETO's audit log."
    asked = set(words(question))
    seen = [set(words(l)) & asked for _, _, l in lines]
    df = {w: sum(1 for s in seen if w in s) for w in asked}
    number, source, best = max(zip(lines, seen), key=lambda x: sum(len(w) * math.log(1 + len(lines) / df[w]) for w in x[1]))[0]
    return f"According to [{number}] ({source}): {best}"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _model(self, request):
        name = request.get("model", "")
        known = self.server.models
        if name in known or name + ":latest" in known:
            return True
        self._send(404, {"error": f"model '{name}' not found, try pulling it first"})
        return False

    def do_GET(self):
        if self.path == "/api/tags":
            self._send(200, {"models": [{"name": m, "model": m} for m in self.server.models]})
        else:
            self._send(404, {"error": "not found"})

    def _body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def do_POST(self):
        request = json.loads(self._body() or b"{}")
        if self.path == "/api/embed":
            if self._model(request):
                texts = request.get("input", [])
                texts = [texts] if isinstance(texts, str) else texts
                self._send(200, {"model": request["model"], "embeddings": [embed(t) for t in texts]})
        elif self.path == "/api/chat":
            if self._model(request):
                content = answer(request.get("messages", []))
                self._send(200, {"model": request["model"], "message": {"role": "assistant", "content": content}, "done": True})
        else:
            self._send(404, {"error": "not found"})


def main():
    p = argparse.ArgumentParser(description="Ollama stand-in")
    p.add_argument("--port", type=int, default=int(os.environ.get("ALNETO_STUB_OLLAMA_PORT", "11434")))
    p.add_argument("--models", default="llama3.2,nomic-embed-text")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.models = [m if ":" in m else m + ":latest" for m in a.models.split(",") if m]
    print(f"listening http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
