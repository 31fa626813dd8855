"""Local stand-ins for Speakpad's servers: 8401 models, 8402 licence, 8403 Anthropic API (see README)."""
import json, math, random, re, struct, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WORDS = ("hello world this is a test of the speech model we can type words into any app today quick "
         "brown fox jumps over lazy dog send email later please thank you good morning team").split()
VOCAB, WORDS_N, W, ACTX, TCTX, MELS = 51864, 50256, 8, 1500, 448, 80


def make_model():
    rnd, out = random.Random(1), [struct.pack("<I11i2i", 0x67676D6C, VOCAB, ACTX, W, 1, 1, TCTX, W, 1, 1, MELS, 1, MELS, 201),
                                  struct.pack("<%df" % (MELS * 201), *[0.01] * (MELS * 201)), struct.pack("<i", WORDS_N)]
    for i in range(WORDS_N):
        word = b" " if i == 220 else (" " + WORDS[i % len(WORDS)]).encode()
        out.append(struct.pack("<I", len(word)) + word)

    def t(name, dims, f16=False, keep=None):
        count = math.prod(dims)
        values = [rnd.uniform(-1, 1) if keep is None or i < keep else 0.0 for i in range(count)]
        out.append(struct.pack("<3i%di" % len(dims), len(dims), len(name), int(f16), *dims) + name.encode())
        out.append(struct.pack("<%d%s" % (count, "ef"[not f16]), *values))

    def block(p, parts):
        for a in parts:
            t(f"{p}.{a}_ln.weight", [W]), t(f"{p}.{a}_ln.bias", [W])
            for w in ("query", "key", "value", "out"):
                t(f"{p}.{a}.{w}.weight", [W, W], True)
                if w != "key":
                    t(f"{p}.{a}.{w}.bias", [W])
        t(f"{p}.mlp_ln.weight", [W]), t(f"{p}.mlp_ln.bias", [W])
        t(f"{p}.mlp.0.weight", [W, 4 * W], True), t(f"{p}.mlp.0.bias", [4 * W])
        t(f"{p}.mlp.2.weight", [4 * W, W], True), t(f"{p}.mlp.2.bias", [W])

    t("encoder.positional_embedding", [W, ACTX]), t("encoder.conv1.weight", [3, MELS, W], True)
    t("encoder.conv1.bias", [1, W]), t("encoder.conv2.weight", [3, W, W], True), t("encoder.conv2.bias", [1, W])
    t("encoder.ln_post.weight", [W]), t("encoder.ln_post.bias", [W])
    block("encoder.blocks.0", ["attn"])
    t("decoder.positional_embedding", [W, TCTX])
    t("decoder.token_embedding.weight", [W, VOCAB], True, W * WORDS_N)  # special tokens stay 0, so words win
    t("decoder.ln.weight", [W]), t("decoder.ln.bias", [W])
    block("decoder.blocks.0", ["attn", "cross_attn"])
    return b"".join(out)


def clean(text):
    text = re.sub(r"[\w']+[,.]?\s+no,?\s+I mean,?\s+", "", text, flags=re.I)
    text = re.sub(r"\b(um+|uh+|erm|er|ah|hmm)\b[,.]?\s*", "", text, flags=re.I)
    text = re.sub(r"\s+", " ", text).strip(" ,")
    return text and text[0].upper() + text[1:] + ("" if text[-1] in ".!?" else ".")


class Handler(BaseHTTPRequestHandler):
    model = None

    def send(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        for i in range(0, len(body), 65536):
            self.wfile.write(body[i:i + 65536])
            time.sleep(0.05 if len(body) > 65536 else 0)  # slowly enough to see the percentages

    def do_GET(self):
        if not re.fullmatch(r"/ggml-[\w.-]+\.bin", self.path):
            return self.send(404, b"not found")
        Handler.model = Handler.model or make_model()
        self.send(200, Handler.model)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.server.server_port == 8402:
            return self.send(403, json.dumps({"error": "This license key isn't valid."}).encode())
        if not self.headers.get("x-api-key"):
            return self.send(401, b'{"type":"error","error":{"type":"authentication_error","message":"no x-api-key"}}')
        body = json.loads(body)
        text = clean(body["messages"][-1]["content"])
        self.send(200, json.dumps({"id": "msg_local", "type": "message", "role": "assistant", "model": body["model"],
                                   "content": [{"type": "text", "text": text}], "stop_reason": "end_turn",
                                   "stop_sequence": None, "usage": {"input_tokens": 1, "output_tokens": 1}}).encode())

    def log_message(self, *args):
        pass


servers = [ThreadingHTTPServer(("127.0.0.1", p), Handler) for p in (8401, 8402, 8403)]
for s in servers[1:]:
    threading.Thread(target=s.serve_forever, daemon=True).start()
servers[0].serve_forever()
