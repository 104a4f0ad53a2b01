"""Stand-in for the HTTPS servers DeskCal fetches from (NASA's APOD service and picture hosts, Picsum), which
these machines cannot reach: an HTTP proxy on 127.0.0.1 that answers each CONNECT tunnel itself, under a certificate
for that host signed by the run's authority (CERTS/ca.crt, ca.key). https://HOST/PATH gets the file ROOT/HOST/PATH
(else 404), https://picsum.photos/W/H a W x H picture made here. Usage: https-standin.py ROOT CERTS; port in CERTS/port."""
import http.server, os, re, ssl, struct, subprocess, sys, threading, zlib

root, certs = sys.argv[1], sys.argv[2]
contexts, lock = {}, threading.Lock()

def context(host):
    with lock:
        if host not in contexts:
            key, crt = os.path.join(certs, host + ".key"), os.path.join(certs, host + ".crt")
            subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + host,
                            "-addext", "subjectAltName=DNS:" + host, "-CA", os.path.join(certs, "ca.crt"),
                            "-CAkey", os.path.join(certs, "ca.key"), "-keyout", key, "-out", crt], check=True, capture_output=True)
            contexts[host] = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            contexts[host].load_cert_chain(crt, key)
        return contexts[host]

def png(width, height):
    def chunk(kind, data): return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    row = b"\0" + bytes(v for x in range(width) for v in (x * 255 // width, 120, 255 - x * 255 // width))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height)) + chunk(b"IEND", b""))

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version, host = "HTTP/1.1", ""

    def do_CONNECT(self):
        self.host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = context(self.host).wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")

    def do_GET(self):
        path = self.path.split("?")[0]
        size = re.fullmatch(r"/(\d+)/(\d+)", path)
        file = os.path.join(root, self.host, path.lstrip("/"))
        if self.host == "picsum.photos" and size:
            self.answer(200, "image/png", png(int(size[1]), int(size[2])))
        elif os.path.isfile(file):
            with open(file, "rb") as f: self.answer(200, "application/octet-stream", f.read())
        else:
            self.answer(404, "text/plain", b"Not found")

    def answer(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
with open(os.path.join(certs, "port"), "w") as f: f.write(str(server.server_port))
server.serve_forever()
