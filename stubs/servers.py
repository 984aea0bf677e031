"""Stand-in for the two servers the helper calls, on https://127.0.0.1:443.

- The business API (https://priretro.vip/api/...), a sign-in and account service that is not
  rebuilt: every request under /api/ gets status 200 and a JSON body with code 0 that echoes the
  method, path, headers and body it received.
- The download server (https://downloads.example/...): serves the files of a folder, which
  `servers.py fill FOLDER` fills with a newer engine package, latest.yml and the frontend files.

Usage: servers.py fill FOLDER | servers.py serve FOLDER CERT KEY
"""
import hashlib, http.server, io, json, os, ssl, sys, zipfile


def fill(folder):
    prod = os.path.join(folder, "assets", "app", "prod")
    for sub in ("engine", "frontend"):
        os.makedirs(os.path.join(prod, sub), exist_ok=True)
    bundled = os.path.join(os.path.dirname(os.path.abspath(__file__)), "engine")
    package = io.BytesIO()
    with zipfile.ZipFile(package, "w") as archive:
        for name in ("PrireTroEngine.exe", "WinDivert.dll", "WinDivert64.sys"):
            with open(os.path.join(bundled, name), "rb") as placeholder:
                data = placeholder.read() + b"Newer copy, served by the download stand-in.\n"
            archive.writestr(zipfile.ZipInfo(name, (2026, 1, 1, 0, 0, 0)), data)
    package = package.getvalue()
    write(os.path.join(prod, "engine", "PrireTroEngine.zip"), package)
    write(os.path.join(prod, "engine", "PrireTroEngine.zip.sha512"), hashlib.sha512(package).hexdigest().encode())
    write(os.path.join(prod, "latest.yml"), b"version: 1.0.0\npath: AI_LINKER_x64.exe\n")
    frontend = b"<!doctype html><title>PrireTro</title>\n"
    write(os.path.join(prod, "frontend", "frontend.pack"), frontend)
    write(os.path.join(prod, "frontend", "latest.json"), json.dumps({"version": "1.0.0", "sha512": hashlib.sha512(frontend).hexdigest()}).encode())


def write(path, data):
    with open(path, "wb") as output:
        output.write(data)


class Handler(http.server.SimpleHTTPRequestHandler):
    def api(self, body=True):
        length = int(self.headers.get("Content-Length") or 0)
        received = self.rfile.read(length).decode("utf-8", "replace")
        echo = {"method": self.command, "path": self.path, "headers": dict(self.headers.items()), "body": received}
        payload = json.dumps({"code": 0, "message": "ok", "data": echo}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("R-User-Notify", "0")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        if body:
            self.wfile.write(payload)

    def do_GET(self):
        self.api() if self.path.startswith("/api/") else super().do_GET()

    def do_HEAD(self):
        self.api(False) if self.path.startswith("/api/") else super().do_HEAD()

    do_POST = do_PUT = do_PATCH = do_DELETE = do_OPTIONS = api


def serve(folder, cert, key):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    handler = lambda *args: Handler(*args, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    fill(sys.argv[2]) if sys.argv[1] == "fill" else serve(*sys.argv[2:5])
