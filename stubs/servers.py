"""Local stand-ins for the servers Speakpad talks to, for running it off-line (python3, stdlib).

  python3 stubs/servers.py [model_port] [license_port] [anthropic_port]   (8401 8402 8403)

- Model server (SPEAKPAD_MODEL_URL=http://127.0.0.1:8401): GET /ggml-<name>.bin answers with a
  tiny whisper.cpp model of random weights (one layer, width 8) whose vocabulary is plain English
  words, so transcripts come out as words; anything else is 404.
- Licence server (SPEAKPAD_LICENSE_URL=http://127.0.0.1:8402): refuses every activation.
- Anthropic API (ANTHROPIC_BASE_URL=http://127.0.0.1:8403): POST /v1/messages cleans the user's
  text (drops fillers, applies "no, I mean X", capitalises, ends with a full stop) and answers in
  the Messages API's shape; 401 without an x-api-key header.
"""
import json, random, re, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WORDS = ("hello world this is a test of the speech model we can type words into any app "
         "today quick brown fox jumps over lazy dog meeting notes send email later please thank you "
         "good morning team update project plan review draft call back tomorrow lunch coffee time").split()
N_VOCAB, N_TEXT_WORDS, STATE, AUDIO_CTX, TEXT_CTX, MELS = 51864, 50256, 8, 1500, 448, 80


def make_model():
    rnd = random.Random(1)
    out = [struct.pack("<I", 0x67676D6C),
           struct.pack("<11i", N_VOCAB, AUDIO_CTX, STATE, 1, 1, TEXT_CTX, STATE, 1, 1, MELS, 1),
           struct.pack("<2i", MELS, 201), struct.pack("<%df" % (MELS * 201), *[0.01] * (MELS * 201)),
           struct.pack("<i", N_TEXT_WORDS)]
    for i in range(N_TEXT_WORDS):
        word = b" " if i == 220 else (" " + WORDS[i % len(WORDS)]).encode()
        out.append(struct.pack("<I", len(word)) + word)

    def tensor(name, dims, f16, zero_from=None):
        count = 1
        for d in dims:
            count *= d
        values = [rnd.uniform(-1, 1) for _ in range(count)]
        if zero_from is not None:   # rows of special tokens stay 0, so words win
            values[zero_from:] = [0.0] * (count - zero_from)
        name = name.encode()
        out.append(struct.pack("<3i", len(dims), len(name), 1 if f16 else 0) + struct.pack("<%di" % len(dims), *dims) + name)
        out.append(struct.pack("<%d%s" % (count, "e" if f16 else "f"), *values))

    def block(prefix, cross):
        parts = ["attn"] + (["cross_attn"] if cross else [])
        for p in parts:
            tensor(f"{prefix}.{p}_ln.weight", [STATE], False)
            tensor(f"{prefix}.{p}_ln.bias", [STATE], False)
            for w in ("query", "key", "value", "out"):
                tensor(f"{prefix}.{p}.{w}.weight", [STATE, STATE], True)
                if w != "key":
                    tensor(f"{prefix}.{p}.{w}.bias", [STATE], False)
        tensor(f"{prefix}.mlp_ln.weight", [STATE], False)
        tensor(f"{prefix}.mlp_ln.bias", [STATE], False)
        tensor(f"{prefix}.mlp.0.weight", [STATE, 4 * STATE], True)
        tensor(f"{prefix}.mlp.0.bias", [4 * STATE], False)
        tensor(f"{prefix}.mlp.2.weight", [4 * STATE, STATE], True)
        tensor(f"{prefix}.mlp.2.bias", [STATE], False)

    tensor("encoder.positional_embedding", [STATE, AUDIO_CTX], False)
    tensor("encoder.conv1.weight", [3, MELS, STATE], True)
    tensor("encoder.conv1.bias", [1, STATE], False)
    tensor("encoder.conv2.weight", [3, STATE, STATE], True)
    tensor("encoder.conv2.bias", [1, STATE], False)
    tensor("encoder.ln_post.weight", [STATE], False)
    tensor("encoder.ln_post.bias", [STATE], False)
    block("encoder.blocks.0", False)
    tensor("decoder.positional_embedding", [STATE, TEXT_CTX], False)
    tensor("decoder.token_embedding.weight", [STATE, N_VOCAB], True, zero_from=STATE * N_TEXT_WORDS)
    tensor("decoder.ln.weight", [STATE], False)
    tensor("decoder.ln.bias", [STATE], False)
    block("decoder.blocks.0", True)
    return b"".join(out)


MODEL = None


def clean(text):
    text = re.sub(r"[\w']+[,.]?\s+no,?\s+I mean,?\s+", "", text, flags=re.I)
    text = re.sub(r"\b(um+|uh+|erm|er|ah|hmm)\b[,.]?\s*", "", text, flags=re.I)
    text = re.sub(r"\s+", " ", text).strip(" ,")
    if text:
        text = text[0].upper() + text[1:]
        if text[-1] not in ".!?":
            text += "."
    return text


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


class ModelHandler(Handler):
    def do_GET(self):
        global MODEL
        if not re.fullmatch(r"/ggml-[\w.-]+\.bin", self.path):
            return self.send(404, b"not found", "text/plain")
        MODEL = MODEL or make_model()
        self.send_response(200)
        self.send_header("Content-Length", str(len(MODEL)))
        self.end_headers()
        for i in range(0, len(MODEL), 65536):   # slowly enough to see the percentages
            self.wfile.write(MODEL[i:i + 65536])
            time.sleep(0.05)


class LicenseHandler(Handler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.send(403, json.dumps({"error": "This license key isn't valid."}).encode())


class AnthropicHandler(Handler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if not self.headers.get("x-api-key"):
            error = {"type": "error", "error": {"type": "authentication_error", "message": "x-api-key header is required"}}
            return self.send(401, json.dumps(error).encode())
        if self.path.split("?")[0] != "/v1/messages":
            return self.send(404, b"{}")
        content = body["messages"][-1]["content"]
        if isinstance(content, list):
            content = "".join(b.get("text", "") for b in content)
        text = clean(content)
        reply = {"id": "msg_local", "type": "message", "role": "assistant", "model": body.get("model", ""),
                 "content": [{"type": "text", "text": text}], "stop_reason": "end_turn", "stop_sequence": None,
                 "usage": {"input_tokens": len(content.split()), "output_tokens": len(text.split())}}
        self.send(200, json.dumps(reply).encode())


if __name__ == "__main__":
    ports = [int(p) for p in sys.argv[1:4]] + [8401, 8402, 8403][len(sys.argv[1:4]):]
    servers = [ThreadingHTTPServer(("127.0.0.1", p), h) for p, h in zip(ports, (ModelHandler, LicenseHandler, AnthropicHandler))]
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servers[0].serve_forever()
