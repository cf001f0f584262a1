#!/usr/bin/env python3
# Stand-in for the SketchUp side of the Dalmerix AI bridge (SketchUp + its "Dalmerix MBTD" extension).
# Not SketchUp: a plain program holding a small in-memory model (groups with name, tag, material and
# a box in mm), so dalmerix-ai's su_* tools have something real to talk to.
#  - Writes bridge_sketchup_<pid>.json {app, pid, port, token, product, started} in DALMERIX_AI_DIR
#    (else the default folder) and removes it on exit.
#  - Serves the bridge protocol on 127.0.0.1: one JSON request a line {id, token, tool, args},
#    one JSON answer a line {id, ok, result} / {id, ok:false, error}.
#  - Ops: ping info entities selection select screenshot run_ruby presentation material_lib
#    material_apply import_mbtd undo. import_mbtd builds groups from the rooms of a .mbtd file
#    (Free.Floors[].Boxes); screenshot draws the model from above as a PNG; run_ruby has no Ruby:
#    it understands only literals, arithmetic, puts and model.title / model.path / ents.length /
#    sel.length, and says so for anything else. The material library is a small sample list.
#    Ops that change the model return changes {app:"sketchup", added, modified, erased}.
# Start:  python3 stubs/sketchup/sketchup.py [--doc PATH]   (--doc: act as if the model PATH is open)
import ast, base64, copy, datetime, fnmatch, json, os, re, signal, socketserver, struct, sys, threading, unicodedata, zlib

LIB = [  # sample library: code, name, group
    ("SON01", "Sơn trắng mịn", "Sơn"), ("SON07", "Sơn xám lông chuột", "Sơn màu"),
    ("DA03", "Đá travertine vàng", "Đá tự nhiên"), ("DA11", "Đá granite đen", "Đá tự nhiên"),
    ("GO02", "Gỗ óc chó", "Gỗ nội thất"), ("SAN05", "Sàn gỗ sồi", "Sàn gỗ"),
    ("GL08", "Gạch bông xi măng", "Gạch lát"), ("OP04", "Gạch ốp thẻ đỏ", "Gạch – đá ốp"),
    ("MAI01", "Ngói đỏ", "Mái"), ("KINH1", "Kính trong", "Kính"),
]

def fold(s):
    s = unicodedata.normalize("NFD", s or "")
    return "".join(c for c in s if unicodedata.category(c) != "Mn").replace("đ", "d").replace("Đ", "D").lower()

class Model:
    def __init__(self, doc):
        self.path = os.path.abspath(doc) if doc else ""
        self.title = os.path.splitext(os.path.basename(doc))[0] if doc else ""
        self.ents, self.materials, self.scenes, self.sel = [], {}, [], []
        self.next, self.undo = 1, []

    def all(self, ents=None):
        for e in (self.ents if ents is None else ents):
            yield e; yield from self.all(e["children"])

    def find(self, pid):
        return next((e for e in self.all() if e["persistent_id"] == pid), None)

    def save(self):
        self.undo.append(copy.deepcopy((self.ents, self.materials, self.scenes, self.sel, self.next)))
        del self.undo[:-50]

    def group(self, name, tag, material, box, children=None, **extra):
        e = {"persistent_id": self.next, "type": "Group", "name": name, "definition": name, "tag": tag,
             "material": material, "bounds_mm": [round(v, 1) for v in box], "children": children or []}
        e.update(extra); self.next += 1
        return e

    def bounds(self, ents=None):
        bs = [e["bounds_mm"] for e in self.all(ents)]
        if not bs: return None
        return [min(b[0] for b in bs), min(b[1] for b in bs), min(b[2] for b in bs),
                max(b[3] for b in bs), max(b[4] for b in bs), max(b[5] for b in bs)]

def item(e):
    return {k: (len(v) if k == "children" else v) for k, v in e.items()}

def changes(added=0, modified=0, erased=0):
    return {"app": "sketchup", "added": added, "modified": modified, "erased": erased}

# ── ops ──
def op_ping(m, a):
    r = {"app": "sketchup", "product": PRODUCT, "dalmerix": "bản thử", "busy": False}
    if m.path: r.update(doc=os.path.basename(m.path), path=m.path)
    return r

def op_info(m, a):
    ents = list(m.all())
    return {"title": m.title, "path": m.path, "units": "mm", "bounds_mm": m.bounds(),
            "groups": sum(1 for e in ents if e["type"] == "Group"), "components": 0, "faces": 0, "edges": 0,
            "tags": sorted({e["tag"] for e in ents if e["tag"]}), "materials": sorted(m.materials),
            "scenes": [s["name"] for s in m.scenes], "camera": "nhìn từ trên (bản thử)", "selection": len(m.sel)}

def op_entities(m, a):
    if a.get("parent") is not None:
        p = m.find(int(a["parent"]))
        if p is None: raise ValueError("không có persistent_id %s" % a["parent"])
        ents = p["children"]
    else: ents = m.ents
    types = [t.strip() for t in (a.get("types") or "").split(",") if t.strip()]
    tag, name = a.get("tag"), fold(a.get("name") or "")
    hits = [e for e in ents if (not types or e["type"] in types) and (not tag or fnmatch.fnmatch(e["tag"] or "", tag))
            and (not name or name in fold(e["name"]) or name in fold(e["definition"]))]
    off, lim = int(a.get("offset") or 0), int(a.get("limit") or 100)
    return {"total": len(hits), "offset": off, "count": len(hits[off:off + lim]), "items": [item(e) for e in hits[off:off + lim]]}

def op_selection(m, a):
    es = [m.find(i) for i in m.sel]
    return {"count": len(es), "items": [item(e) for e in es[:int(a.get("limit") or 200)] if e]}

def op_select(m, a):
    ids = [int(i) for i in a.get("ids") or []]
    m.sel = [i for i in ids if m.find(i)]
    return {"selected": len(m.sel), "missing": [i for i in ids if i not in m.sel], "zoomed": bool(a.get("zoom"))}

def png(w, h, px):
    raw = b"".join(b"\x00" + bytes(px[y * w * 3:(y + 1) * w * 3]) for y in range(h))
    def chunk(t, d): return struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b"")

def op_screenshot(m, a):
    w = max(200, min(2000, int(a.get("width") or 1280))); h = max(150, min(2000, int(a.get("height") or 800)))
    px = bytearray(b"\xff" * (w * h * 3))
    leaves = [e for e in m.all() if not e["children"]]
    b = m.bounds()
    if b:
        sx, sy = b[3] - b[0] or 1, b[4] - b[1] or 1
        k = min((w - 40) / sx, (h - 40) / sy)
        def P(x, y): return int(20 + (x - b[0]) * k), int(h - 20 - (y - b[1]) * k)
        def dot(x, y, c):
            if 0 <= x < w and 0 <= y < h: px[(y * w + x) * 3:(y * w + x) * 3 + 3] = c
        for e in leaves:
            c = b"\xd0\x20\x20" if e["persistent_id"] in m.sel else b"\x40\x40\x40"
            x0, y1 = P(e["bounds_mm"][0], e["bounds_mm"][1]); x1, y0 = P(e["bounds_mm"][3], e["bounds_mm"][4])
            for x in range(x0, x1 + 1): dot(x, y0, c); dot(x, y1, c)
            for y in range(y0, y1 + 1): dot(x0, y, c); dot(x1, y, c)
    return {"image_png_base64": base64.b64encode(png(w, h, px)).decode(), "width": w, "height": h,
            "view": "nhìn từ trên", "zoom_extents": bool(a.get("zoom_extents")), "entities": len(leaves)}

RUBY_HELP = "Bản thử SketchUp không có Ruby: chỉ hiểu chuỗi, số học, puts và model.title / model.path / ents.length / sel.length."

def op_run_ruby(m, a):
    code, outp, val = a.get("code") or "", [], None
    q = {"model.title": lambda: m.title, "model.path": lambda: m.path}
    for n in ("ents", "model.entities", "model.active_entities"): 
        for f in ("length", "size", "count"): q[n + "." + f] = lambda: len(m.ents)
    for n in ("sel", "model.selection"):
        for f in ("length", "size", "count"): q[n + "." + f] = lambda: len(m.sel)
    def ev(s):
        # Model queries are replaced by their values, then only literals and arithmetic remain.
        s = s.strip()
        for k in sorted(q, key=len, reverse=True):
            s = re.sub(r"(?<![\w.])" + re.escape(k) + r"(?!\w)", lambda _m: repr(q[k]()), s)
        def walk(n):
            if isinstance(n, ast.Expression): return walk(n.body)
            if isinstance(n, ast.Constant) and isinstance(n.value, (int, float, str)): return n.value
            if isinstance(n, ast.UnaryOp) and isinstance(n.op, (ast.USub, ast.UAdd)):
                v = walk(n.operand); return -v if isinstance(n.op, ast.USub) else v
            if isinstance(n, ast.BinOp):
                x, y = walk(n.left), walk(n.right)
                ops = {ast.Add: lambda: x + y, ast.Sub: lambda: x - y, ast.Mult: lambda: x * y, ast.Pow: lambda: x ** y,
                       ast.Mod: lambda: x % y, ast.Div: lambda: x // y if isinstance(x, int) and isinstance(y, int) else x / y}
                if type(n.op) in ops: return ops[type(n.op)]()
            raise ValueError(RUBY_HELP)
        try: return walk(ast.parse(s, mode="eval"))
        except SyntaxError: raise ValueError(RUBY_HELP)
    def show(v): return "nil" if v is None else json.dumps(v, ensure_ascii=False) if isinstance(v, str) else str(v)
    try:
        for st in [x for x in re.split(r"[\n;]", code) if x.strip()]:
            mp = re.match(r"\s*puts\s*\(?(.*?)\)?\s*$", st)
            if mp: v = ev(mp.group(1)); outp.append(v if isinstance(v, str) else show(v)); val = None
            else: val = ev(st)
    except Exception as e:
        return {"status": "ERR", "message": str(e), "output": outp}
    return {"status": "OK", "result": show(val), "output": outp}

def houses(m): return [e for e in m.ents if e.get("dalmerix_file")]

def op_presentation(m, a):
    hs = houses(m)
    if not hs: raise ValueError("Chưa có nhà Dalmerix trong mô hình — nhập bằng su_import_mbtd / dalmerix_to_sketchup trước.")
    old = [s for s in m.scenes if s["name"].startswith("DT ")]
    m.scenes = [s for s in m.scenes if not s["name"].startswith("DT ")]
    names = ["DT Phối cảnh mặt tiền", "DT Phối cảnh góc cao", "DT Mặt đứng chính"]
    if a.get("floors", True):
        names += ["DT Mặt bằng " + f["name"].lower() for f in hs[0]["children"]]
    m.scenes += [{"name": n} for n in names]
    return {"scenes": names, "replaced": len(old), "house": hs[0]["name"]}

def lib_find(key):
    k = fold(key)
    return next((x for x in LIB if fold(x[0]) == k or fold(x[1]) == k), None)

def op_material_lib(m, a):
    q, g = fold(a.get("query") or ""), fold(a.get("group") or "")
    hits = [x for x in LIB if (not g or g in fold(x[2])) and all(w in fold(" ".join(x)) for w in q.split())]
    hits = hits[:int(a.get("limit") or 40)]
    return {"count": len(hits), "items": [{"code": c, "name": n, "group": gr, "texture": "2K (bản thử: chỉ tên)"} for c, n, gr in hits],
            "groups": sorted({x[2] for x in LIB})}

def op_material_apply(m, a):
    lib = lib_find(a.get("lib") or "")
    if not lib: raise ValueError("không có vật liệu thư viện \"%s\" (xem su_material_lib)" % a.get("lib"))
    target = a.get("target") or ""
    if target:
        if target not in m.materials: raise ValueError("mô hình không có vật liệu \"%s\" (có: %s)" % (target, ", ".join(sorted(m.materials)) or "không"))
        m.save(); m.materials[target] = {"lib": lib[0], "lib_name": lib[1]}
        n = sum(1 for e in m.all() if e["material"] == target)
        return {"material": target, "lib": lib[1], "kept_name": True, "entities": n, "changes": changes(modified=n)}
    es = [m.find(i) for i in m.sel]
    if not es: raise ValueError("chưa chọn gì và không có target — chọn mặt / nhóm hoặc ghi target")
    m.save(); m.materials[lib[1]] = {"lib": lib[0], "lib_name": lib[1]}
    for e in es: e["material"] = lib[1]
    return {"material": lib[1], "lib": lib[1], "entities": len(es), "changes": changes(modified=len(es))}

def op_import_mbtd(m, a):
    path = a.get("path") or ""
    if not os.path.isfile(path): raise ValueError("không thấy tệp " + path)
    try: doc = json.load(open(path, encoding="utf-8-sig"))
    except ValueError as e: raise ValueError("tệp không phải .mbtd (JSON): %s" % e)
    floors = ((doc.get("Free") or {}).get("Floors")) if isinstance(doc, dict) else None
    if not floors: raise ValueError("tệp .mbtd không có tầng nào (Free.Floors)")
    full = os.path.abspath(path)
    m.save()
    erased = 0
    if a.get("replace", True):
        for h in [h for h in houses(m) if h["dalmerix_file"] == full]:
            erased += len(list(m.all([h]))); m.ents.remove(h)
    z, fl, st = 0.0, [], {"floors": len(floors), "rooms": 0, "doors": 0, "furn": 0, "stairs": 0}
    for i, f in enumerate(floors):
        hgt = f.get("H") or (3600 if i == 0 else 3300)
        rooms = []
        for b in f.get("Boxes") or []:
            kind = b.get("Kind") or ""
            st["stairs" if kind == "THANG" else "rooms"] += 1
            st["furn"] += len(b.get("Furn") or [])
            rooms.append(m.group(b.get("Name") or kind or "Khối", "DT Tầng %d" % (i + 1), "DT Sàn",
                                 [b.get("X0", 0), b.get("Y0", 0), z, b.get("X1", 0), b.get("Y1", 0), z + hgt], kind=kind))
        st["doors"] += len(f.get("Opens") or [])
        fb = m.bounds(rooms) or [0, 0, z, 0, 0, z + hgt]
        fl.append(m.group("Tầng %d" % (i + 1), "DT Tầng %d" % (i + 1), "DT Tường ngoài", fb, rooms))
        z += hgt
    name = "Nhà Dalmerix " + os.path.splitext(os.path.basename(path))[0]
    house = m.group(name, "DT Nhà", "DT Tường ngoài", m.bounds(fl) or [0] * 6, fl, dalmerix_file=full)
    m.ents.append(house)
    for n in ("DT Sàn", "DT Tường ngoài"): m.materials.setdefault(n, {})
    added = len(list(m.all([house])))
    return {"house": name, "persistent_id": house["persistent_id"], "replaced": erased > 0, "stats": st,
            "changes": changes(added=added, erased=erased)}

def op_undo(m, a):
    n = 0
    for _ in range(max(1, int(a.get("steps") or 1))):
        if not m.undo: break
        m.ents, m.materials, m.scenes, m.sel, m.next = m.undo.pop(); n += 1
    return {"undone": n, "left": len(m.undo)}

OPS = {k[3:]: v for k, v in globals().items() if k.startswith("op_")}

class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            if not line.strip(): continue
            rid = None
            try:
                req = json.loads(line.decode("utf-8"))
                rid = req.get("id")
                if req.get("token") != TOKEN: raise PermissionError("sai token")
                op = OPS.get(req.get("tool"))
                if op is None: raise ValueError("không có lệnh %s" % req.get("tool"))
                with LOCK: res = {"id": rid, "ok": True, "result": op(MODEL, req.get("args") or {})}
            except Exception as e:
                res = {"id": rid, "ok": False, "error": str(e)}
            self.wfile.write((json.dumps(res, ensure_ascii=False) + "\n").encode("utf-8")); self.wfile.flush()

def ai_dir():
    d = os.environ.get("DALMERIX_AI_DIR")
    if d: return d
    base = os.environ.get("APPDATA") or os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    return os.path.join(base, "TorvoLia", "ai")

if __name__ == "__main__":
    args = sys.argv[1:]
    doc = args[args.index("--doc") + 1] if "--doc" in args else ""
    PRODUCT, TOKEN, LOCK, MODEL = "SketchUp (bản thử)", os.urandom(16).hex(), threading.Lock(), Model(doc)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    srv = socketserver.ThreadingTCPServer(("127.0.0.1", 0), Handler)
    srv.daemon_threads = True
    port = srv.server_address[1]
    os.makedirs(ai_dir(), exist_ok=True)
    bf = os.path.join(ai_dir(), "bridge_sketchup_%d.json" % os.getpid())
    with open(bf, "w", encoding="utf-8") as f:
        json.dump({"app": "sketchup", "pid": os.getpid(), "port": port, "token": TOKEN, "product": PRODUCT,
                   "started": datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")}, f, ensure_ascii=False)
    def bye(*_):
        try: os.remove(bf)
        except OSError: pass
        os._exit(0)
    signal.signal(signal.SIGTERM, bye); signal.signal(signal.SIGINT, bye)
    print("port %d %s" % (port, bf), flush=True)
    try: srv.serve_forever()
    finally: bye()
