#!/usr/bin/env python3
"""Stand-in for the lab's panel and its file host, on 127.0.0.1, speaking the receiver's protocol.

Deliveries are the folders under DATA/entregas/<id>/ (entrega.json holds title, version and
generation; every other file is part of the delivery, its size and MD5 read from disk). Each start
prints a new single-use activation code, valid 24 hours. Tokens, reports and order results are
kept in DATA/estado.json. A remote order is queued by writing DATA/ordenes/<id>.json, e.g.
{"kind": "refresh"} or {"kind": "retry", "deliveryId": "muestra-1", "generation": 1}.
"""
import argparse, base64, hashlib, json, os, secrets, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

lock = threading.Lock()

def load(path, default):
    try:
        with open(path, encoding="utf-8") as f: return json.load(f)
    except (OSError, ValueError): return default

def save(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f: json.dump(value, f, indent=1, ensure_ascii=False)
    os.replace(path + ".tmp", path)

def log(*parts): print(*parts, flush=True)

def digest(path, algorithm="md5"):
    h = hashlib.new(algorithm)
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""): h.update(chunk)
    return h

class Panel:
    def __init__(self, data, version, rate):
        self.data, self.version, self.rate = data, version, rate
        self.state_path = os.path.join(data, "estado.json")
        os.makedirs(os.path.join(data, "entregas"), exist_ok=True); os.makedirs(os.path.join(data, "ordenes"), exist_ok=True)
        self.state = load(self.state_path, {})
        for key in ("codes", "tokens", "reports", "results"): self.state.setdefault(key, {} if key in ("codes", "tokens", "results") else [])

    def new_code(self):
        code = "CG-" + "-".join(secrets.token_hex(2).upper() for _ in range(6))
        with lock: self.state["codes"][code] = {"created": time.time(), "used": False}; save(self.state_path, self.state)
        return code

    def deliveries(self):
        root = os.path.join(self.data, "entregas")
        for name in sorted(os.listdir(root)):
            folder = os.path.join(root, name)
            if os.path.isdir(folder):
                meta = load(os.path.join(folder, "entrega.json"), {})
                files = sorted(os.path.relpath(os.path.join(d, f), folder).replace(os.sep, "/") for d, _, fs in os.walk(folder) for f in fs if not (d == folder and f == "entrega.json"))
                yield {"id": name, "title": meta.get("title", name), "version": meta.get("version", "1"), "status": "Disponible", "generation": int(meta.get("generation", 1)), "bytes": sum(os.path.getsize(os.path.join(folder, f)) for f in files)}, folder, files

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def log_message(self, *args): pass

    def reply(self, status, value):
        body = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status); self.send_header("Content-Type", "application/json"); self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)

    def node(self):
        token = self.headers.get("Authorization", "")[7:]
        return token, panel.state["tokens"].get(token) if token else None

    def do_GET(self):
        if self.path == "/api/version": return self.reply(200, {"version": panel.version})
        if self.path == "/api/node":
            token, node = self.node()
            if node is None: return self.reply(401, {"error": "Vinculación revocada. Pedí un código nuevo."})
            done = {(r["id"], r["generation"]) for r in panel.state["reports"] if r["node"] == node["nodeId"] and r["status"] in ("Recibida", "Cancelada")}
            return self.reply(200, {"deliveries": [d for d, _, _ in panel.deliveries() if (d["id"], d["generation"]) not in done]})
        if self.path.startswith("/archivos/"): return self.send_file()
        self.reply(404, {"error": "No encontrado."})

    def do_POST(self):
        try: body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError: return self.reply(400, {"error": "Pedido inválido."})
        if self.path != "/api/node": return self.reply(404, {"error": "No encontrado."})
        with lock: return self.node_post(body)

    def node_post(self, body):
        state, action = panel.state, body.get("action") or body.get("intent")
        token, node = self.node()
        if action == "activateCode" and not token:
            code = state["codes"].get(body.get("code", ""))
            if code is None: return self.reply(400, {"error": "El código no existe."})
            if code["used"]: return self.reply(400, {"error": "El código ya fue utilizado. Pedí uno nuevo a ZALVILIA."})
            if time.time() - code["created"] > 86400: return self.reply(400, {"error": "El código venció. Pedí uno nuevo a ZALVILIA."})
            code["used"] = True; token = secrets.token_hex(24)
            state["tokens"][token] = {"nodeId": body.get("nodeId", ""), "cinema": body.get("cinemaName", "").strip(), "email": body.get("email", ""), "phone": body.get("phone", "")}
            save(panel.state_path, state); log("VINCULADO", state["tokens"][token]["cinema"])
            return self.reply(200, {"token": token, "cinema": state["tokens"][token]["cinema"]})
        if node is None: return self.reply(401, {"error": "Vinculación revocada. Pedí un código nuevo."})
        if action == "profile":
            node.update(email=body.get("email", ""), phone=body.get("phone", "")); save(panel.state_path, state); log("PERFIL", node["email"], node["phone"])
            return self.reply(200, {"ok": True})
        if action == "manifest":
            for d, folder, files in panel.deliveries():
                if d["id"] == body.get("id") and d["generation"] == body.get("generation"):
                    host = self.headers.get("Host", "127.0.0.1")
                    return self.reply(200, {"id": d["id"], "title": d["title"], "files": [{"filename": f, "filesize": os.path.getsize(os.path.join(folder, f)), "downloadurl": f"http://{host}/archivos/{quote(d['id'])}/{quote(f)}", "md5": digest(os.path.join(folder, f)).hexdigest()} for f in files]})
            return self.reply(409, {"error": "La entrega no está disponible en esta versión."})
        if action == "report":
            report = {k: body.get(k) for k in ("id", "generation", "status", "percent", "note")}; report["node"] = node["nodeId"]
            state["reports"].append(report); save(panel.state_path, state); log("REPORTE", report["id"], report["generation"], report["status"], report["percent"], report["note"])
            return self.reply(200, {"ok": True})
        if action == "controlPoll":
            for name in sorted(os.listdir(os.path.join(panel.data, "ordenes")), key=lambda n: os.path.getmtime(os.path.join(panel.data, "ordenes", n))):
                path = os.path.join(panel.data, "ordenes", name); order = load(path, None)
                if name.endswith(".json") and isinstance(order, dict):
                    order.setdefault("id", name[:-5]); order.setdefault("deliveryId", ""); order.setdefault("generation", 0)
                    order.setdefault("expires", time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(os.path.getmtime(path) + 86400)))
                    if order["id"] not in state["results"] or state["results"][order["id"]]["status"] == "accepted": return self.reply(200, {"command": order})
            return self.reply(200, {"command": None})
        if action == "controlResult":
            state["results"][body.get("id", "")] = {"status": body.get("status"), "result": body.get("result")}; save(panel.state_path, state)
            log("RESULTADO", body.get("id"), body.get("status"), body.get("result"))
            return self.reply(200, {"ok": True})
        self.reply(400, {"error": "Acción desconocida."})

    def send_file(self):
        parts = unquote(self.path[len("/archivos/"):]).split("/", 1)
        match = [(folder, files) for d, folder, files in panel.deliveries() if d["id"] == parts[0]]
        if len(parts) < 2 or not match or parts[1] not in match[0][1]: return self.reply(404, {"error": "No encontrado."})
        path = os.path.join(match[0][0], parts[1]); size = os.path.getsize(path); start, end = 0, size - 1
        ranged = self.headers.get("Range", "").startswith("bytes=")
        if ranged:
            first, _, last = self.headers["Range"][6:].partition("-")
            start, end = int(first or 0), min(int(last) if last else size - 1, size - 1)
            if start > end: self.send_response(416); self.send_header("Content-Range", f"bytes */{size}"); self.send_header("Content-Length", "0"); self.end_headers(); return
        self.send_response(206 if ranged else 200); self.send_header("Content-Length", str(end - start + 1))
        if ranged: self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(path, "rb") as f:
            f.seek(start); left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 65536)); left -= len(chunk)
                try: self.wfile.write(chunk)
                except OSError: return
                if panel.rate: time.sleep(len(chunk) / panel.rate)

def watch(parent):
    """The panel ends with the program that started it."""
    while os.getppid() == parent: time.sleep(1)
    os._exit(0)

def sample(data, name, title, megabytes):
    """Writes a small DCP: two track files, a CPL, a PKL with their SHA-1 hashes, and an AssetMap."""
    folder = os.path.join(data, "entregas", name)
    if os.path.exists(folder): return
    dcp = os.path.join(folder, title.replace(" ", "_")); os.makedirs(dcp)
    save(os.path.join(folder, "entrega.json"), {"title": title, "version": "FTR-1_F_ES-XX_51_2K", "generation": 1})
    assets = []
    for file, size in (("video.mxf", megabytes << 20), ("audio.mxf", 1 << 20), ("CPL.xml", 0)):
        with open(os.path.join(dcp, file), "wb") as f: f.write(os.urandom(size) if size else f"<CompositionPlaylist><ContentTitleText>{title}</ContentTitleText></CompositionPlaylist>".encode())
        assets.append((f"urn:uuid:{uuid.uuid4()}", file))
    pkl = "".join(f"<Asset><Id>{i}</Id><Hash>{base64.b64encode(digest(os.path.join(dcp, f), 'sha1').digest()).decode()}</Hash><Size>{os.path.getsize(os.path.join(dcp, f))}</Size></Asset>" for i, f in assets)
    with open(os.path.join(dcp, "PKL.xml"), "w") as f: f.write(f'<PackingList xmlns="http://www.smpte-ra.org/schemas/429-8/2007/PKL"><AssetList>{pkl}</AssetList></PackingList>')
    assets.append((f"urn:uuid:{uuid.uuid4()}", "PKL.xml"))
    entries = "".join(f"<Asset><Id>{i}</Id>{'<PackingList>true</PackingList>' if f == 'PKL.xml' else ''}<ChunkList><Chunk><Path>{f}</Path></Chunk></ChunkList></Asset>" for i, f in assets)
    with open(os.path.join(dcp, "ASSETMAP.xml"), "w") as f: f.write(f'<AssetMap xmlns="http://www.smpte-ra.org/schemas/429-9/2007/AM"><AssetList>{entries}</AssetList></AssetMap>')

if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", required=True); parser.add_argument("--port", type=int, default=8765); parser.add_argument("--version", default="1.2.0")
    parser.add_argument("--rate", type=int, default=0, help="bytes per second per download connection (0: no limit)")
    parser.add_argument("--sample", type=int, default=0, help="write N sample deliveries first"); parser.add_argument("--sample-mb", type=int, default=40)
    args = parser.parse_args()
    for n in range(1, args.sample + 1): sample(args.data, f"muestra-{n}", f"MUESTRA {n}", args.sample_mb)
    panel = Panel(args.data, args.version, args.rate)
    threading.Thread(target=watch, args=(os.getppid(),), daemon=True).start()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    log(f"Panel en http://127.0.0.1:{server.server_port}"); log("Código de activación:", panel.new_code())
    server.serve_forever()
