#!/usr/bin/env python3
"""Stand-in for the Signbox signing service that SignDocumentController posts to (Signbox:URLAPI).

A plain stand-in, not a signer: it takes the multipart POST on any path, keeps the `file_in`
part as a file in a folder, and answers JSON with what it kept. It signs nothing and calls
nothing back (the real service would post the signed PDF to `url_out`).
Python standard library only.

    python3 stubs/signbox.py [port] [folder]     # 127.0.0.1:8091 (0: any free port) and a new temp folder by default
"""
import json
import os
import sys
import tempfile
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8091
FOLDER = sys.argv[2] if len(sys.argv) > 2 else tempfile.mkdtemp(prefix="signbox-")
os.makedirs(FOLDER, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            raw += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return raw

    def do_POST(self):
        raw = self.body()
        head = f"Content-Type: {self.headers.get('Content-Type', '')}\r\n\r\n".encode()
        msg = BytesParser(policy=HTTP).parsebytes(head + raw)
        fields, kept = {}, None
        if msg.is_multipart():
            for part in msg.iter_parts():
                name = part.get_param("name", header="content-disposition")
                if name == "file_in":
                    kept = os.path.basename(part.get_filename() or "file_in")
                    content = part.get_payload(decode=True) or b""
                    with open(os.path.join(FOLDER, kept), "wb") as f:
                        f.write(content)
                elif name:
                    fields[name] = part.get_content()
        if kept is None:
            return self.answer(400, {"status": "error", "message": "file_in missing"})
        print(f"kept {kept} ({len(content)} bytes), url_out={fields.get('url_out')}", flush=True)
        self.answer(200, {"status": "ok", "file": kept, "size": len(content), "url_out": fields.get("url_out")})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print(f"signbox stand-in on http://127.0.0.1:{server.server_port}/ keeping files in {FOLDER}", flush=True)
    server.serve_forever()
