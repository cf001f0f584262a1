#!/usr/bin/env python3
# Stand-in for the Claude Messages API server that dalmerix-ai's ClaudeApi calls (POST /v1/messages).
# Not Claude: a plain server on 127.0.0.1 that answers from its input, with no model behind it.
#  - Needs a non-empty x-api-key header (401 otherwise), like the real service.
#  - The request is the last paragraph of the last user text. If it names one of the request's tools
#    (e.g. "su_info" or "memory_add {"text":"..."}"), the reply is a tool_use block for it (stop_reason
#    "tool_use"); after the tool_result comes back, the reply reports that result. Else it repeats the request.
#  - "stream": true gives the SSE events message_start / content_block_* / message_delta / message_stop,
#    text sent word by word; otherwise one JSON message.
# Start:  python3 stubs/chatapi/chatapi.py [port]    (prints "port N"; port 0 or none = any free port)
# Point dalmerix-ai at it:  DALMERIX_AI_API_URL=http://127.0.0.1:N  (and set an API key in the settings).
import json, re, sys, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

def asked(text, names):
    """The tool named first in the text (as a whole word) and the first JSON object after it."""
    best, at = None, None
    for n in names:
        m = re.search(r"(?<![A-Za-z0-9_])" + re.escape(n) + r"(?![A-Za-z0-9_])", text)
        if m and (at is None or m.start() < at): best, at = n, m.start()
    if best is None: return None, {}
    k = text.find("{", at)
    if k >= 0:
        try:
            v, _ = json.JSONDecoder().raw_decode(text[k:])
            if isinstance(v, dict): return best, v
        except ValueError: pass
    return best, {}

def reply(req):
    """Content blocks and stop_reason for the request, from its messages and tools."""
    msgs = req.get("messages") or []
    last = msgs[-1] if msgs else {"content": ""}
    content = last.get("content")
    blocks = [{"type": "text", "text": content}] if isinstance(content, str) else (content or [])
    results = [b for b in blocks if b.get("type") == "tool_result"]
    if results:
        names = {}
        for m in msgs:
            for b in (m.get("content") if isinstance(m.get("content"), list) else []):
                if b.get("type") == "tool_use": names[b["id"]] = b["name"]
        lines = []
        for r in results:
            c = r.get("content")
            txt = c if isinstance(c, str) else " ".join(x.get("text", "") for x in (c or []) if x.get("type") == "text")
            lines.append(("Công cụ %s báo lỗi: " if r.get("is_error") else "Kết quả %s: ") % names.get(r.get("tool_use_id"), "?")
                         + txt[:300] + ("…" if len(txt) > 300 else ""))
        return [{"type": "text", "text": "\n".join(lines)}], "end_turn"
    text = next((b.get("text", "") for b in reversed(blocks) if b.get("type") == "text"), "")
    files = sum(1 for b in blocks if b.get("type") in ("image", "document"))
    ask = text.replace("\r", "").strip().split("\n\n")[-1].strip()
    turn = sum(1 for m in msgs if m.get("role") == "user" and not any(
        isinstance(b, dict) and b.get("type") == "tool_result" for b in (m.get("content") if isinstance(m.get("content"), list) else [])))
    out = [{"type": "text", "text": "[API thử, %s, lượt %d] Đã nhận: «%s»%s." % (req.get("model", "?"), turn, ask[:2000],
            " kèm %d tệp" % files if files else "")}]
    tool, args = asked(ask, [t["name"] for t in req.get("tools") or []])
    if tool:
        out.append({"type": "tool_use", "id": "toolu_" + uuid.uuid4().hex[:20], "name": tool, "input": args})
        return out, "tool_use"
    return out, "end_turn"

class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def log_message(self, *a): pass
    def send_json(self, code, o):
        b = json.dumps(o, ensure_ascii=False).encode("utf-8")
        self.send_response(code); self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b))); self.end_headers(); self.wfile.write(b)
    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n)
        if self.path.rstrip("/") != "/v1/messages":
            return self.send_json(404, {"type": "error", "error": {"type": "not_found_error", "message": "no route " + self.path}})
        if not (self.headers.get("x-api-key") or "").strip():
            return self.send_json(401, {"type": "error", "error": {"type": "authentication_error", "message": "x-api-key header is required"}})
        try: req = json.loads(body)
        except ValueError: return self.send_json(400, {"type": "error", "error": {"type": "invalid_request_error", "message": "body is not JSON"}})
        blocks, why = reply(req)
        mid = "msg_" + uuid.uuid4().hex[:20]
        if not req.get("stream"):
            return self.send_json(200, {"id": mid, "type": "message", "role": "assistant", "model": req.get("model"),
                                        "content": blocks, "stop_reason": why, "usage": {"input_tokens": 0, "output_tokens": 0}})
        self.send_response(200); self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache"); self.send_header("Connection", "close"); self.end_headers()
        self.close_connection = True
        def ev(name, o):
            self.wfile.write(("event: %s\ndata: %s\n\n" % (name, json.dumps(o, ensure_ascii=False))).encode("utf-8")); self.wfile.flush()
        try:
            ev("message_start", {"type": "message_start", "message": {"id": mid, "type": "message", "role": "assistant",
               "model": req.get("model"), "content": [], "stop_reason": None, "usage": {"input_tokens": 0, "output_tokens": 0}}})
            for i, b in enumerate(blocks):
                if b["type"] == "text":
                    ev("content_block_start", {"type": "content_block_start", "index": i, "content_block": {"type": "text", "text": ""}})
                    for w in re.findall(r"\s*\S+", b["text"]):
                        ev("content_block_delta", {"type": "content_block_delta", "index": i, "delta": {"type": "text_delta", "text": w}})
                        time.sleep(0.02)
                else:
                    ev("content_block_start", {"type": "content_block_start", "index": i,
                       "content_block": {"type": "tool_use", "id": b["id"], "name": b["name"], "input": {}}})
                    js = json.dumps(b["input"], ensure_ascii=False)
                    for k in range(0, len(js), 20):
                        ev("content_block_delta", {"type": "content_block_delta", "index": i, "delta": {"type": "input_json_delta", "partial_json": js[k:k + 20]}})
                ev("content_block_stop", {"type": "content_block_stop", "index": i})
            ev("message_delta", {"type": "message_delta", "delta": {"stop_reason": why, "stop_sequence": None}, "usage": {"output_tokens": 0}})
            ev("message_stop", {"type": "message_stop"})
        except (BrokenPipeError, ConnectionResetError):
            pass

if __name__ == "__main__":
    srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), H)
    srv.daemon_threads = True
    print("port %d" % srv.server_address[1], flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass
